using System;
using System.Collections.Generic;

namespace SharePointOrgChart.DorneRelStartPart.Core.Models {
    /// <summary>
    /// Start items typed into the web part: one per line, "Text|Value" (a line without '|' is both).
    /// </summary>
    internal class ManualStartModel : IStartPartModel {
        private readonly string _manualDataText;

        public ManualStartModel(string manualDataText) {
            _manualDataText = manualDataText ?? string.Empty;
        }

        public void PopulateList(List<StartItem> _itemsList) {
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles "\r\n", "\n" and
            // "\r" line ends without making empty items.
            foreach (string line in _manualDataText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                // A line of only spaces survives the split, so it is skipped here.
                if (line.Trim().Length == 0) continue;

                // Only the first '|' splits, so a value may itself hold '|'. For example,
                // "Alice|a|b" gives text "Alice" and value "a|b".
                string[] textAndValue = line.Split(new[] { '|' }, 2);
                // The last element is the value. That is index 1 for "Text|Value", and index 0 for
                // a line without '|', which makes text and value the same.
                _itemsList.Add(new StartItem() { Text = textAndValue[0].Trim(), Value = textAndValue[textAndValue.Length - 1].Trim() });
            }
        }
    }
}
