/*
 * Removes data-validation rules whose formula1 or formula2 text is longer than 255 characters from
 * the worksheet XML parts of an in-memory workbook zip package, rewriting the stream in place. A
 * first, read-only pass streams each worksheet part through an XmlReader and records which parts
 * hold such a rule, so a package with no such rule is never opened for update. Only the recorded
 * parts are then loaded as XDocuments, where the rules are removed, container counts are corrected
 * or empty containers and extension wrappers are pruned, and each part is saved back. Every return
 * leaves the stream at position zero and reports the rules removed and the worksheets changed.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace MimeNo.Services;

internal static class WorkbookDataValidationSanitizer
{
    /// <summary>
    /// The limit is compared with the formula element's full text length, so any whitespace inside
    /// the element counts toward it.
    /// </summary>
    internal const int MaximumFormulaLength = 255;

    /// <summary>
    /// Handles a validation rule Excel can encounter even after ClosedXML accepts the
    /// workbook. A formula longer than 255 characters can otherwise reopen Excel's
    /// unrelated repair prompt, so the generated file skips only that invalid rule.
    /// </summary>
    internal static Result Sanitize(MemoryStream snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // ZipArchive in Update mode needs a readable, writable and seekable stream, so an unusable
        // stream is rejected before either pass begins.
        if (!snapshot.CanRead || !snapshot.CanWrite || !snapshot.CanSeek)
        {
            throw new ArgumentException(
                "The workbook snapshot must be readable, writable and seekable.",
                nameof(snapshot));
        }

        snapshot.Position = 0;
        var removedRuleCount = 0;
        var affectedWorksheetCount = 0;
        var affectedParts = new List<string>();
        // leaveOpen keeps the snapshot usable after each archive is disposed; this pass only
        // collects entry names because entries cannot be edited in Read mode.
        using (var archive = new ZipArchive(snapshot, ZipArchiveMode.Read, leaveOpen: true))
        {
            foreach (var entry in archive.Entries.Where(IsWorksheetXml))
            {
                using var stream = entry.Open();
                // The scan stops at the first overlength formula, so a part with several bad rules
                // is listed once.
                if (ContainsOverlengthDataValidationFormula(stream)) affectedParts.Add(entry.FullName);
            }
        }

        // When nothing is flagged, the package bytes are returned exactly as they came in.
        if (affectedParts.Count == 0)
        {
            snapshot.Position = 0;
            return Result.None;
        }

        snapshot.Position = 0;
        // Disposing an Update-mode archive writes the package back into the snapshot, which is why
        // this block runs only when at least one part was flagged.
        using (var archive = new ZipArchive(snapshot, ZipArchiveMode.Update, leaveOpen: true))
        {
            foreach (var affectedPart in affectedParts)
            {
                // Names come from the read pass over the same stream, so an entry that cannot be
                // found is reported as invalid data.
                var entry = archive.GetEntry(affectedPart)
                            ?? throw new InvalidDataException(
                                $"Workbook worksheet part '{affectedPart}' disappeared during validation cleanup.");

                using var partStream = entry.Open();
                XDocument document;
                using (var reader = CreateXmlReader(partStream))
                {
                    document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
                }

                // Matching on the local name ignores namespaces, so rules nested inside an
                // extension list are caught as well as ordinary ones.
                var invalidRules = document.Descendants()
                    .Where(element => element.Name.LocalName == "dataValidation")
                    .Where(HasOverlengthFormula)
                    .ToArray();
                // The streaming scan accepts formula elements at any depth under a rule, but this
                // check reads only direct children, so a flagged part can yield no rules here; it
                // is then neither saved nor counted.
                if (invalidRules.Length == 0) continue;

                // Parents are captured before removal because a removed element loses its Parent;
                // Distinct means a container that held several bad rules is normalised once.
                var affectedContainers = invalidRules
                    .Select(element => element.Parent)
                    .Where(parent => parent?.Name.LocalName == "dataValidations")
                    .Distinct()
                    .Cast<XElement>()
                    .ToArray();
                foreach (var invalidRule in invalidRules) invalidRule.Remove();
                foreach (var container in affectedContainers) NormaliseContainer(container);

                // Truncating before saving keeps trailing bytes of the longer original from
                // remaining after the shorter rewritten document.
                partStream.Position = 0;
                partStream.SetLength(0);
                document.Save(partStream, SaveOptions.DisableFormatting);
                removedRuleCount += invalidRules.Length;
                affectedWorksheetCount++;
            }
        }

        snapshot.Position = 0;
        return new Result(removedRuleCount, affectedWorksheetCount);
    }

    /// <summary>
    /// Matches paths such as xl/worksheets/sheet1.xml in any letter case, while relationship files
    /// ending in .rels are skipped.
    /// </summary>
    private static bool IsWorksheetXml(ZipArchiveEntry entry) =>
        entry.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
        && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Value joins all descendant text, so a formula wrapped in a child element is measured in
    /// full, as in the streaming scan.
    /// </summary>
    private static bool HasOverlengthFormula(XElement dataValidation) =>
        dataValidation.Elements().Any(element =>
            (element.Name.LocalName is "formula1" or "formula2")
            && element.Value.Length > MaximumFormulaLength);

    private static bool ContainsOverlengthDataValidationFormula(Stream entryStream)
    {
        using var reader = CreateXmlReader(entryStream);
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "dataValidation") continue;
            // ReadSubtree limits the inner loop to this rule, and disposing it moves the outer
            // reader past the rule's end.
            using var rule = reader.ReadSubtree();
            // This first Read lands on the dataValidation element itself, so the loop below visits
            // only its descendants.
            rule.Read();
            while (rule.Read())
            {
                if (rule.NodeType != XmlNodeType.Element
                    || (rule.LocalName != "formula1" && rule.LocalName != "formula2"))
                {
                    continue;
                }

                using var formula = rule.ReadSubtree();
                if (XElement.Load(formula, LoadOptions.PreserveWhitespace).Value.Length
                    > MaximumFormulaLength)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// DTDs are prohibited and no resolver is set, so a part that declares a DTD throws instead of
    /// being expanded; CloseInput false leaves each entry stream to the caller's using block.
    /// </summary>
    private static XmlReader CreateXmlReader(Stream stream) => XmlReader.Create(stream, new XmlReaderSettings
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        CloseInput = false
    });

    private static void NormaliseContainer(XElement container)
    {
        // The count attribute is recomputed from the rules left; for example, a container with
        // count 3 that lost one rule is set to count 2.
        var remainingRuleCount = container.Elements().Count(element =>
            element.Name.LocalName == "dataValidation");
        if (remainingRuleCount == 0)
        {
            // The parent is captured first because Remove detaches the container.
            var extension = container.Parent;
            container.Remove();
            RemoveEmptyExtensionAncestors(extension);
            return;
        }

        container.SetAttributeValue("count", remainingRuleCount);
    }

    /// <summary>
    /// At most two levels are pruned: an ext left with no child elements is removed, then its
    /// extLst if that is now empty too.
    /// </summary>
    private static void RemoveEmptyExtensionAncestors(XElement? possibleExtension)
    {
        if (possibleExtension?.Name.LocalName != "ext" || possibleExtension.Elements().Any()) return;
        var extensionList = possibleExtension.Parent;
        possibleExtension.Remove();
        if (extensionList?.Name.LocalName == "extLst" && !extensionList.Elements().Any())
            extensionList.Remove();
    }

    internal sealed record Result(int RemovedRuleCount, int AffectedWorksheetCount)
    {
        /// <summary>
        /// Changed is true only when at least one rule was removed.
        /// </summary>
        internal bool Changed => RemovedRuleCount > 0;
        internal static Result None { get; } = new(0, 0);
    }
}
