using System.Windows;

namespace MimeNo.Services
{
    /// <summary>
    /// Wording and replies for the questions the application puts to the user, kept out of the code
    /// behind so the same words are asked everywhere.
    /// </summary>
    public static class UserPrompts
    {
        /// <summary>The detail line of the save-or-discard question.</summary>
        public const string SaveChangesDetail =
            "The inputs were changed since the run was opened or last saved. "
          + "Yes saves the run (Save run), No discards the changes, Cancel goes back.";

        /// <summary>
        /// While set, confirmation questions are not asked and the action goes ahead.
        /// </summary>
        public static bool SuppressConfirmations { get; set; }

        /// <summary>The one-line question put when rows are about to be removed.</summary>
        public static string RemovalQuestion(int count, string tableName)
        {
            var rows = count == 1 ? "row" : "rows";
            var target = string.IsNullOrWhiteSpace(tableName) ? string.Empty : " from " + tableName.Trim();
            return $"Remove {count} selected {rows}{target}?";
        }

        /// <summary>Asks the question and reports whether the removal may run.</summary>
        public static bool ConfirmRemoval(Window owner, int count, string tableName)
        {
            // A zero or negative count means nothing to remove, so the removal is refused without
            // asking, even while confirmations are suppressed.
            if (count <= 0)
            {
                return false;
            }

            // While confirmations are suppressed, the removal goes ahead without asking.
            if (SuppressConfirmations)
            {
                return true;
            }

            var question = RemovalQuestion(count, tableName)
                + "\n\nThe rows are removed from the inputs of the current run. To undo, open the "
                + "workbook again or load a saved run.";

            // The owner overload keeps the question in front of its window; No is the default so
            // pressing Enter does not remove rows.
            var result = owner == null
                ? MessageBox.Show(question, "Remove rows", MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No)
                : MessageBox.Show(owner, question, "Remove rows", MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No);

            return result == MessageBoxResult.Yes;
        }

        /// <summary>The save-or-discard question, named for the run.</summary>
        public static string SaveChangesQuestion(string runName)
        {
            // A blank run name reads as "Save changes to this run?".
            var name = string.IsNullOrWhiteSpace(runName) ? "this run" : runName.Trim();
            return "Save changes to " + name + "?";
        }
    }
}
