/*
 * Named model kinds, with None as the zero default value.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Canada;

public enum LicatModelKind
{
    None,
    Annuity,
    Protection,
    Participating,
    UniversalLife,
    Morbidity,
    PropertyCasualty,
}
