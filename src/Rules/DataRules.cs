/*
 * Applies comma-separated text rules to the rows of a DataTable. Rules decide which rows are
 * removed, which rows get a vertical extension or a SmartDraw exclusion flag, and which cell
 * values are reformatted or shortened with a hover title. The constructor splits each rule string
 * once and records which kinds were supplied. For each row, Table then runs every supplied kind
 * through ApplyRulesToRow or the blank, truncation and substring helpers, and deletes the row last
 * if it failed a filter. Matching rules take the form Field=pattern;arguments, and length rules
 * take the form Field=n.
 */
using System;
using System.Data;
using System.Web;
using System.Xml;
using System.Text.RegularExpressions;
using SharePointOrgChart.Common;

namespace SharePointOrgChart.Rules {
    public class DataRules {
        /// <summary>
        /// Each array holds one entry per comma-separated rule, so no rule's pattern or arguments
        /// can contain a comma.
        /// </summary>
        private string[] ExclusionRules;
        private string[] InclusionRules;
        private string[] ExtendRules;
        private string[] ExludeSmartDrawRules;
        private string[] HtmlFormatRules;
        private string[] TruncateRules;
        private string[] SubstringRules;
        private string[] ExcludeBlankRules;


        /// <summary>
        /// Each flag is true only when its matching argument was set. Otherwise the array stays
        /// null, so code checks the flag before touching the array.
        /// </summary>
        private Boolean ExlusionRulesSupplied = false;
        private Boolean InclusionRulesSupplied = false;
        private Boolean ExtendRulesSupplied = false;
        private Boolean ExludeSmartDrawRulesSupplied = false;
        private Boolean HtmlFormatRulesSupplied = false;
        private Boolean TruncateRulesSupplied = false;
        private Boolean SubstringRulesSupplied = false;
        private Boolean ExcludeBlankFieldsSupplied = false;

        public DataRules(
                        string exclusionRules,
                        string inclusionRules,
                        string extendRules,
                        string exludeSmartDrawRules,
                        string htmlFormatRules,
                        string truncateRules,
                        string substringRules,
                        string excludeBlanks) {

            if (StringUtils.IsSet(exclusionRules)) {
                ExclusionRules = exclusionRules.Split(',');
                ExlusionRulesSupplied = true;
            }

            if (StringUtils.IsSet(inclusionRules)) {
                InclusionRules = inclusionRules.Split(',');
                InclusionRulesSupplied = true;
            }

            if (StringUtils.IsSet(extendRules)) {
                ExtendRules = extendRules.Split(',');
                ExtendRulesSupplied = true;
            }

            if (StringUtils.IsSet(exludeSmartDrawRules)) {
                ExludeSmartDrawRules = exludeSmartDrawRules.Split(',');
                ExludeSmartDrawRulesSupplied = true;
            }

            if (StringUtils.IsSet(htmlFormatRules)) {
                HtmlFormatRules = htmlFormatRules.Split(',');
                HtmlFormatRulesSupplied = true;
            }

            if (StringUtils.IsSet(truncateRules)) {
                TruncateRules = truncateRules.Split(',');
                TruncateRulesSupplied = true;
            }

            if (StringUtils.IsSet(substringRules)) {
                SubstringRules = substringRules.Split(',');
                SubstringRulesSupplied = true;
            }

            if (StringUtils.IsSet(excludeBlanks)) {
                ExcludeBlankRules = excludeBlanks.Split(',');
                ExcludeBlankFieldsSupplied = true;
            }
        }


        /// <summary>
        /// Modifies tableIn in place and returns the same instance.
        /// </summary>
        public DataTable Table(DataTable tableIn) {
            string ruleArguments = string.Empty;
            string fieldAppliedName = string.Empty;

            // && binds tighter than ||, so the table comes back untouched when no kind of rule was
            // supplied or when it is null.
            if (!ExlusionRulesSupplied &&
                !InclusionRulesSupplied &&
                !ExtendRulesSupplied &&
                !ExludeSmartDrawRulesSupplied &&
                !HtmlFormatRulesSupplied &&
                !TruncateRulesSupplied &&
                !SubstringRulesSupplied &&
                !ExcludeBlankFieldsSupplied ||
                tableIn == null
               ) return tableIn;

            if (tableIn.Rows.Count == 0) return tableIn;

            // These columns are added before the loop writes to them; an existing column with the
            // same name is reused.
            if (ExtendRulesSupplied && !tableIn.Columns.Contains("ExtendVertical")) {
                tableIn.Columns.Add("ExtendVertical", typeof(string));
            }

            if (ExludeSmartDrawRulesSupplied && !tableIn.Columns.Contains("ExcludeFromSmartDraw")) {
                tableIn.Columns.Add("ExcludeFromSmartDraw", typeof(Boolean));
            }

            // Walking backwards keeps the remaining indexes valid when Delete removes a newly
            // added row from the collection at once.
            for (int i = (tableIn.Rows.Count - 1); i >= 0; i--) {
                bool deleteRow = false;

                // A row survives the inclusion check only if at least one inclusion rule matches
                // it.
                if (InclusionRulesSupplied) {
                    if (!ApplyRulesToRow(tableIn.Rows[i], InclusionRules, out fieldAppliedName, out ruleArguments)) {
                        deleteRow = true;
                    }
                }

                // A true NeverExclude value shields the row from exclusion and blank rules, but
                // not from failing the inclusion rules.
                if (ExlusionRulesSupplied) {
                    if (!NeverExcludeSet(tableIn.Rows[i])) {
                        if (ApplyRulesToRow(tableIn.Rows[i], ExclusionRules, out fieldAppliedName, out ruleArguments)) {
                            deleteRow = true;
                        }
                    }
                }

                if (ExcludeBlankFieldsSupplied) {
                    if (!NeverExcludeSet(tableIn.Rows[i]) && ApplyExcludeBlankRules(tableIn.Rows[i])) deleteRow = true;
                }

                if (ExludeSmartDrawRulesSupplied) {
                    Boolean excludeFromSmartDraw = ApplyRulesToRow(tableIn.Rows[i], ExludeSmartDrawRules, out fieldAppliedName, out ruleArguments);
                    tableIn.Rows[i]["ExcludeFromSmartDraw"] = excludeFromSmartDraw;
                }

                // Worked values: "Title=Manager;40" on a matching row stores 40, "Title=Manager"
                // stores 35, a non-numeric argument stores 25, and a non-matching row stores 0.
                if (ExtendRulesSupplied) {
                    if (ApplyRulesToRow(tableIn.Rows[i], ExtendRules, out fieldAppliedName, out ruleArguments)) {
                        if (ruleArguments != string.Empty) {
                            int nUp = 25;
                            // TryParse sets nUp to 0 when it fails, so the default of 25 has to be
                            // assigned again.
                            if (!Int32.TryParse(ruleArguments, out nUp)) nUp = 25;
                            tableIn.Rows[i]["ExtendVertical"] = nUp;
                        } else {
                            tableIn.Rows[i]["ExtendVertical"] = 35;
                        }
                    } else {
                        tableIn.Rows[i]["ExtendVertical"] = 0;
                    }
                }

                if (HtmlFormatRulesSupplied) {
                    // The arguments are a format string whose {0} is the current cell text, for
                    // example "Title=CEO;<b>{0}</b>". fieldAppliedName is the column of the rule
                    // that matched, possibly in XML-encoded form.
                    if (ApplyRulesToRow(tableIn.Rows[i], HtmlFormatRules, out fieldAppliedName, out ruleArguments)) {
                        if (tableIn.Columns.Contains(fieldAppliedName)) {
                            tableIn.Rows[i][fieldAppliedName] = string.Format(ruleArguments, Convert.ToString(tableIn.Rows[i][fieldAppliedName]));
                        }
                    }
                }


                // Truncation and substring changes also run on rows marked for deletion, because
                // deletion happens last.
                if (TruncateRulesSupplied) {
                    applyTruncationRulesToRow(tableIn.Rows[i]);
                }

                if (SubstringRulesSupplied) {
                    applySubStringRules(tableIn.Rows[i]);
                }

                if (deleteRow) {
                    tableIn.Rows[i].Delete();
                }
            }
            return tableIn;
        }

        /// <summary>
        /// A missing column, or a value that cannot be converted to a Boolean, counts as false.
        /// </summary>
        private bool NeverExcludeSet(DataRow dataRow) {
            if (!dataRow.Table.Columns.Contains("NeverExclude")) return false;

            try {
                return Convert.ToBoolean(dataRow["NeverExclude"]);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns true when any listed column that exists holds DBNull or a value that
        /// StringUtils.NotSet rejects. Names are trimmed, and unknown columns are skipped.
        /// </summary>
        private bool ApplyExcludeBlankRules(DataRow dataRow) {
            foreach (string field in ExcludeBlankRules) {
                string column = field.Trim();
                if (!dataRow.Table.Columns.Contains(column)) continue;
                if (dataRow[column] == DBNull.Value) return true;

                string value = Convert.ToString(dataRow[column]);
                if (StringUtils.NotSet(value)) return true;
            }
            return false;
        }

        /// <summary>
        /// Each Field=n rule whose column exists replaces visible text of n or more characters with
        /// a span: the span's title holds the full text, and its body holds the first n characters
        /// plus "...". A non-integer n keeps the default of 10. Any exception stops the remaining
        /// rules for this row and leaves earlier changes in place.
        /// </summary>
        private void applySubStringRules(DataRow dataRow) {
            try {
                foreach (string substringRule in SubstringRules) {
                    string[] ruleDetails = substringRule.Split('=');
                    if (ruleDetails.Length != 2) continue;

                    string substringField = ruleDetails[0];
                    if (!dataRow.Table.Columns.Contains(substringField)) continue;

                    int nTrunc = 10;
                    try {
                        nTrunc = Convert.ToInt32(ruleDetails[1]);
                    } catch {
                    }

                    string value = Convert.ToString(dataRow[substringField]);
                    string unmodifiedValue = value;
                    if (StringUtils.IsHtml(value)) {
                        value = StringUtils.RemoveHtml(value);
                    }

                    // the text as shown (the text of markup, or of a value, may be encoded already) is encoded into the span
                    string text = HttpUtility.HtmlDecode(value);
                    // Text shorter than n stays as it is; text of exactly n characters still gets
                    // the span and the dots.
                    if (StringUtils.NotSet(text) || text.Length < nTrunc) continue;
                    // Replacing the stripped text inside the original keeps the surrounding
                    // markup: with n = 5, "<b>Hello world</b>" becomes "<b><span title='Hello
                    // world'>Hello...</span></b>" when the stripped text appears verbatim in the
                    // original.
                    dataRow[substringField] = unmodifiedValue.Replace(value, string.Format("<span title='{0}'>{1}...</span>", HttpUtility.HtmlAttributeEncode(text), HttpUtility.HtmlEncode(text.Substring(0, nTrunc))));
                }
            } catch {
            }
        }

        /// <summary>
        /// Follows the same steps as applySubStringRules, driven by the TruncateRules array.
        /// </summary>
        private void applyTruncationRulesToRow(DataRow dataRow) {
            try {
                foreach (string truncationRule in TruncateRules) {
                    // The field name is compared exactly as written, without trimming, unlike in
                    // ApplyRulesToRow.
                    string[] ruleDetails = truncationRule.Split('=');
                    if (ruleDetails.Length != 2) continue;

                    string truncField = ruleDetails[0];
                    if (!dataRow.Table.Columns.Contains(truncField)) continue;

                    int nTrunc = 10;
                    try {
                        nTrunc = Convert.ToInt32(ruleDetails[1]);
                    } catch {
                    }

                    string value = Convert.ToString(dataRow[truncField]);
                    string originalValue = value;
                    if (StringUtils.IsHtml(value)) {
                        value = StringUtils.RemoveHtml(value);
                    }

                    // the text as shown (the text of markup, or of a value, may be encoded already) is encoded into the span
                    string text = HttpUtility.HtmlDecode(value);
                    if (StringUtils.NotSet(text) || text.Length < nTrunc) continue;
                    dataRow[truncField] = originalValue.Replace(value, string.Format("<span title='{0}'>{1}...</span>", HttpUtility.HtmlAttributeEncode(text), HttpUtility.HtmlEncode(text.Substring(0, nTrunc))));
                }
            } catch {
            }
        }

        /// <summary>
        /// Returns true at the first rule in RuleSet whose column value matches, leaving that
        /// rule's column in appliedField and its arguments in appliedRuleParameters. Returns false
        /// when no rule matches or when anything throws.
        /// </summary>
        private bool ApplyRulesToRow(DataRow row, string[] RuleSet, out string appliedField, out string appliedRuleParameters) {
            appliedRuleParameters = string.Empty;
            appliedField = string.Empty;

            try {
                foreach (string fieldAndRule in RuleSet) {
                    appliedRuleParameters = string.Empty;
                    // Splits at the first '=', so the pattern itself may contain '='.
                    int nEqual = fieldAndRule.IndexOf('=');
                    if (nEqual == -1) continue;

                    string[] ruleDetails = new string[2];
                    try {
                        ruleDetails[0] = fieldAndRule.Substring(0, nEqual);
                        ruleDetails[1] = fieldAndRule.Substring(nEqual + 1);
                    } catch {
                        ruleDetails[0] = string.Empty;
                        ruleDetails[1] = string.Empty;
                    }
                    string column = ruleDetails[0].Trim();
                    appliedField = column;

                    if (!row.Table.Columns.Contains(column)) {
                        // A display-style name such as "Job Title" is retried in its XML-encoded
                        // form "Job_x0020_Title".
                        column = XmlConvert.EncodeName(column);
                        appliedField = column;

                        if (!row.Table.Columns.Contains(column)) {
                            continue; //Bug fix; ensure if one mistype the rule any remaining rules are not skipped
                        }
                    }

                    string rule = ruleDetails[1].Trim();
                    // Arguments follow the last ';', so "Title=a;b;40" gives the pattern "a;b" and
                    // the arguments "40".
                    int nSemicolon = rule.LastIndexOf(";");
                    if (nSemicolon > -1) {
                        try {
                            appliedRuleParameters = rule.Substring(nSemicolon + 1);
                        } catch {
                            appliedRuleParameters = string.Empty;
                        }
                        rule = rule.Substring(0, nSemicolon);
                    }

                    if (StringUtils.NotSet(column) || StringUtils.NotSet(rule)) {
                        continue;
                    }

                    // The cell value is stripped of markup and HTML-decoded before it is compared.
                    string value = HttpUtility.HtmlDecode(StringUtils.RemoveHtml(Convert.ToString(row[column])));
                    // An exact, case-sensitive equality test is tried first. The regex below is
                    // case-insensitive and unanchored, so the pattern "CEO" also matches "Deputy
                    // ceo".
                    if (value.Equals(rule)) return true;

                    // A pattern that is not a valid regex is skipped, and the next rule is tried.
                    try {
                        if (Regex.IsMatch(value, rule, RegexOptions.IgnoreCase)) {
                            return true;
                        }
                    } catch (ArgumentException) {
                    }
                }
            } catch {
                return false;
            }
            return false;
        }
    }
}
