/*
 * Host hook: given a list of guide pages and a preferred page, returns a string.
 */
using System.Collections.Generic;

namespace MimeNo.Help;

public interface IUserGuideHost
{
    string ShowPage(IReadOnlyList<string> pages, string preferred);
}
