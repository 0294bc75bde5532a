/*
 * Two enums name the block kinds and the inline kinds of guide content.
 */
namespace MimeNo.Help;

public enum GuideBlockKind
{
    Paragraph,
    Heading,
    Steps,
    Bullets,
    Note,
    Code,
    Table,
}

public enum GuideInlineKind
{
    Text,
    Label,
    Workbook,
    Key,
    Emphasis,
    Link,
    Code,
}
