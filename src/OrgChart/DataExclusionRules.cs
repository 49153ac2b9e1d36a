/*
 * Applies comma-separated rule lists to the rows of a DataTable of chart data. Rows can be kept
 * only if they match an inclusion rule, dropped by exclusion or blank-column rules, flagged for
 * exclusion from SmartDraw, given a vertical extension, reformatted, or have long text shortened.
 * The constructor splits each rule string and records which kinds were supplied, and Table walks
 * the rows once and applies every supplied kind in a fixed order. Most rules take the form
 * Column=Pattern, optionally followed by ;arguments, and ApplyRulesToRow decides a match and hands
 * back the column and arguments. A row marked for deletion is deleted only after all other rules
 * have run on it.
 */
using System;
using System.Data;

namespace SharePointOrgChart.OrgChart
{
	public class DataExclusionRules
	{
		/// <summary>
		/// Each array holds one entry per comma-separated rule; an array stays null while its flag
		/// below is false.
		/// </summary>
		private string[] ExclusionRules;
		private string[] InclusionRules;
		private string[] ExtendRules;
        private string[] ExludeSmartDrawRules;
        private string[] HtmlFormatRules;
        private string[] TruncateRules;
        private string[] SubstringRules;
        private string[] ExcludeBlankRules;

		private bool ExlusionRulesSupplied = false;
		private bool InclusionRulesSupplied = false;
		private bool ExtendRulesSupplied = false;
		private bool ExludeSmartDrawRulesSupplied = false;
        private bool HtmlFormatRulesSupplied = false;
        private bool TruncateRulesSupplied = false;
        private bool SubstringRulesSupplied = false;
        private bool ExcludeBlankFieldsSupplied = false;

		public DataExclusionRules(string exclusionRules, string inclusionRules,string extendRules, 
            string exludeSmartDrawRules, string htmlFormatRules, string truncateRules, string substringRules,
            string excludeBlanks)
		{
			// A rule string is used only when IsSet accepts it; since rules are split on commas, a
			// single rule's pattern cannot itself contain a comma.
			if (SharePointOrgChart.Common.StringUtils.IsSet(exclusionRules))
			{
				ExclusionRules = exclusionRules.Split(',');
				ExlusionRulesSupplied = true;
			}

			if (SharePointOrgChart.Common.StringUtils.IsSet(inclusionRules))
			{
				InclusionRules = inclusionRules.Split(',');
				InclusionRulesSupplied = true;
			}

			if (SharePointOrgChart.Common.StringUtils.IsSet(extendRules))
			{
				ExtendRules = extendRules.Split(',');
				ExtendRulesSupplied = true;
			}

			if (SharePointOrgChart.Common.StringUtils.IsSet(exludeSmartDrawRules))
			{
				ExludeSmartDrawRules = exludeSmartDrawRules.Split(',');
				ExludeSmartDrawRulesSupplied = true;
			}

            if (SharePointOrgChart.Common.StringUtils.IsSet(htmlFormatRules))
			{
				HtmlFormatRules = htmlFormatRules.Split(',');
				HtmlFormatRulesSupplied = true;
			}

            if (SharePointOrgChart.Common.StringUtils.IsSet(truncateRules))
            {
                TruncateRules = truncateRules.Split(',');
                TruncateRulesSupplied = true;
            }

            if (SharePointOrgChart.Common.StringUtils.IsSet(substringRules))
            {
                SubstringRules = substringRules.Split(',');
                SubstringRulesSupplied = true;
            }

            if (SharePointOrgChart.Common.StringUtils.IsSet(excludeBlanks))
            {
                ExcludeBlankRules = excludeBlanks.Split(',');
                ExcludeBlankFieldsSupplied = true;
            }
		}

		public DataTable Table(DataTable tableIn)
		{
			string fieldAppliedName	= string.Empty;

            string ruleArguments = string.Empty;

            // Returns the input unchanged when no rule kind was supplied, when it is null, or when
            // it has no rows; && binds tighter than ||, so the whole flag chain forms one term.
            if (!ExlusionRulesSupplied && !InclusionRulesSupplied && !ExtendRulesSupplied && !ExludeSmartDrawRulesSupplied && !HtmlFormatRulesSupplied && !TruncateRulesSupplied && !SubstringRulesSupplied && !ExcludeBlankFieldsSupplied || tableIn == null || tableIn.Rows.Count == 0)
				return tableIn;

			// Output columns are added only when their rule kind is supplied and the table lacks
			// them; ExtendVertical is typed string, so the integers written below are stored as
			// text.
			if (ExtendRulesSupplied && !tableIn.Columns.Contains("ExtendVertical"))
			{
				tableIn.Columns.Add("ExtendVertical", typeof(string));
			}

			if (ExludeSmartDrawRulesSupplied && !tableIn.Columns.Contains("ExcludeFromSmartDraw"))
			{
				tableIn.Columns.Add("ExcludeFromSmartDraw", typeof(bool));
			}

			// Walks from the last row, so a Delete that removes an Added row from the collection
			// does not shift the rows still to be visited; other rows stay in the table, marked
			// Deleted.
			for (int i = tableIn.Rows.Count - 1; i >= 0; i-- )
			{
				bool deleteRow	= false;
				// A row that matches no inclusion rule is deleted; NeverExclude is not consulted
				// for inclusion.
				if (InclusionRulesSupplied)
				{
					if(!ApplyRulesToRow(tableIn.Rows[i],InclusionRules,out fieldAppliedName, out ruleArguments))
					{
						deleteRow = true;
					}
				}

				if (ExlusionRulesSupplied)
				{
					// NeverExclude protects a row only from the exclusion and blank-column rules.
					if (!NeverExcludeSet(tableIn.Rows[i]))
					{
						if(ApplyRulesToRow(tableIn.Rows[i],ExclusionRules,out fieldAppliedName, out ruleArguments))
						{
							deleteRow = true;
						}
					}
				}

                if (ExcludeBlankFieldsSupplied)
				{
                    if (!NeverExcludeSet(tableIn.Rows[i]) && ApplyExcludeBlankRules(tableIn.Rows[i]))
					    deleteRow = true;
				}

				if (ExludeSmartDrawRulesSupplied)
				{
					// Every row gets the flag, true or false, so the column holds no nulls once
					// this rule kind is supplied.
					bool excludeFromSmartDraw	= ApplyRulesToRow(tableIn.Rows[i],ExludeSmartDrawRules,out fieldAppliedName, out ruleArguments);
					tableIn.Rows[i]["ExcludeFromSmartDraw"] = excludeFromSmartDraw;
				}

				if (ExtendRulesSupplied)
				{			
					if(ApplyRulesToRow(tableIn.Rows[i],ExtendRules,out fieldAppliedName, out ruleArguments))
					{
                        // Worked values: a matching rule Title=Manager;50 stores 50,
                        // Title=Manager;abc falls back to 25, Title=Manager with no arguments
                        // stores 35, and a row matching no extend rule stores 0.
                        if (ruleArguments != string.Empty)
                        {
                            int extension = 25;
                            if (!int.TryParse(ruleArguments, out extension))
                                extension = 25;
                            tableIn.Rows[i]["ExtendVertical"] = extension;
                        }
                        else
                        {
                            tableIn.Rows[i]["ExtendVertical"] = 35;
                        }
					}
					else
					{
						tableIn.Rows[i]["ExtendVertical"] = 0;
					}
				}

				if (HtmlFormatRulesSupplied)
				{
					if(ApplyRulesToRow(tableIn.Rows[i],HtmlFormatRules,out fieldAppliedName, out ruleArguments))
					{
						if (tableIn.Columns.Contains(fieldAppliedName))
						{
							// The rule's arguments serve as a format string with {0} as the
							// current value, so Dept=.+;<b>{0}</b> turns Sales into <b>Sales</b>.
							// fieldAppliedName may be the XML-encoded column name that
							// ApplyRulesToRow fell back to, and it is checked against the table
							// again.
							tableIn.Rows[i][fieldAppliedName] = string.Format(ruleArguments, Convert.ToString(tableIn.Rows[i][fieldAppliedName]));
						}
					}
				}

                // Truncation and substring rules run after HTML formatting, so they measure and
                // shorten the already formatted value.
                if (TruncateRulesSupplied)
                {
                    applyTruncationRulesToRow(tableIn.Rows[i]);
                }

                if (SubstringRulesSupplied)
                {
                    applySubStringRules(tableIn.Rows[i]);
                }

				// Deletion comes last, so the flagging and formatting above have already been
				// applied to a row that is then deleted.
				if (deleteRow)
				{
					tableIn.Rows[i].Delete();
				}
			}

			return tableIn;
		}

        private bool NeverExcludeSet(DataRow dataRow)
        {
            //Check there is a never exclude col
            if (!dataRow.Table.Columns.Contains("NeverExclude"))
                return false;

            try
            {
                // Values that Convert.ToBoolean accepts, such as true or the string True, count;
                // DBNull or text such as yes throws and is treated as false.
                return Convert.ToBoolean(dataRow["NeverExclude"]);
            }
            catch
            {
                return false;
            }
        }

        private bool ApplyExcludeBlankRules(DataRow dataRow)
        {
            // Returns true as soon as any listed column that exists is DBNull or holds text that
            // NotSet rejects; names are trimmed and missing columns are ignored.
            foreach (string exludeBlank in ExcludeBlankRules)
            {
                string colName = exludeBlank.Trim();
                if (!dataRow.Table.Columns.Contains(colName))
                    continue;

                if (dataRow[colName] == DBNull.Value)
                    return true;

                string colContent = Convert.ToString(dataRow[colName]);
                if (SharePointOrgChart.Common.StringUtils.NotSet(colContent))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Performs the same shortening as applyTruncationRulesToRow, but driven by the substring
        /// rule list.
        /// </summary>
        private void applySubStringRules(DataRow dataRow)
        {
            try
            {
                foreach (string rule in SubstringRules)
                {
                    string[] ruleParts = rule.Split('=');
                    if (ruleParts.Length != 2)
                        continue;

                    string colName = ruleParts[0];
                    if (!dataRow.Table.Columns.Contains(colName))
                        continue;

                    int trunaction = 10;

                    try
                    {
                        trunaction = Convert.ToInt32(ruleParts[1]);
                    }
                    catch { }

                    string colContent = Convert.ToString(dataRow[colName]);
                    string orginalColContent = colContent;

                    if (SharePointOrgChart.Common.StringUtils.IsHtml(colContent))
                    {
                        colContent = SharePointOrgChart.Common.StringUtils.RemoveHtml(colContent);
                    }

                    if (SharePointOrgChart.Common.StringUtils.NotSet(colContent) || colContent.Length < trunaction)
                        continue;

                    dataRow[colName] = orginalColContent.Replace(colContent, string.Format("<span title='{0}'>{1}...</span>", System.Web.HttpUtility.HtmlAttributeEncode(colContent), System.Web.HttpUtility.HtmlEncode(colContent.Substring(0, trunaction))));
                }
            }
            catch { }
        }

        private void applyTruncationRulesToRow(DataRow dataRow)
        {
            // Any exception, such as a negative N making Substring throw, stops the remaining
            // rules for this row and leaves the row as it is at that point.
            try
            {
                foreach (string rule in TruncateRules)
                {
                    // Each rule is Column=N, split on every '=', so a rule with more than one '='
                    // is skipped; a non-numeric N keeps the default of 10.
                    string[] ruleParts = rule.Split('=');
                    if (ruleParts.Length != 2)
                        continue;

                    string colName = ruleParts[0];
                    if (!dataRow.Table.Columns.Contains(colName))
                        continue;

                    int trunaction = 10;

                    try
                    {
                        trunaction = Convert.ToInt32(ruleParts[1]);
                    }
                    catch { }

                    string colContent = Convert.ToString(dataRow[colName]);
                    string orginalColContent = colContent;

                    // Length is measured on the text with HTML removed, while the replacement is
                    // made inside the original value, so tags around the text survive.
                    if (SharePointOrgChart.Common.StringUtils.IsHtml(colContent))
                    {
                        colContent = SharePointOrgChart.Common.StringUtils.RemoveHtml(colContent);
                    }

                    // Text shorter than N is left alone; text of exactly N characters is still
                    // wrapped, with "..." appended.
                    if (SharePointOrgChart.Common.StringUtils.NotSet(colContent) || colContent.Length < trunaction)
                        continue;

                    // With Notes=5 and the value Hello world, the cell becomes <span title='Hello
                    // world'>Hello...</span>: the full text as an encoded tooltip and the first
                    // five characters encoded. If the stripped text does not appear contiguously
                    // in the original, Replace finds nothing and the value is unchanged.
                    dataRow[colName] = orginalColContent.Replace(colContent, string.Format("<span title='{0}'>{1}...</span>", System.Web.HttpUtility.HtmlAttributeEncode(colContent), System.Web.HttpUtility.HtmlEncode(colContent.Substring(0, trunaction))));
                }
            }
            catch { }
        }

        ///<summary>
        /// Applies a ruleset to a given row
        ///</summary>
		private bool ApplyRulesToRow(DataRow row, string[] RuleSet, out string appliedField, out string appliedRuleParameters )
		{
            //some rules have parameters to their rule ... ie a string.format
            appliedRuleParameters = string.Empty;

            //preinitializing 
            appliedField = string.Empty;

			// Returns true at the first rule that matches, and appliedField then names that rule's
			// column. An exception anywhere, such as an invalid regular expression, ends the scan
			// and returns false.
			try
			{
				foreach (string rule in RuleSet) //In the form ColumnName=Regex
				{
					// Splits at the first '=' only, so the pattern may itself contain '='; a rule
					// with no '=' is skipped.
					int index = rule.IndexOf('=');
					if (index == -1)
						continue;

					string[] ruleParts = new string[2];
					try
					{
						ruleParts[0] = rule.Substring(0, index);
						ruleParts[1] = rule.Substring(index + 1);
					}
					catch
					{
						ruleParts[0] = string.Empty;
						ruleParts[1] = string.Empty;
					}

					string colName = ruleParts[0].Trim();

                    appliedField = colName;

					//Shortcut
					if (!row.Table.Columns.Contains(colName))
                    {
                        //legacy XmlName
                        colName = System.Xml.XmlConvert.EncodeName(colName);
                        // Columns created from XML-encoded names are found by encoding the rule's
                        // name, so First Name becomes First_x0020_Name, and appliedField then
                        // reports the encoded name.
                        appliedField = colName;
					    if (!row.Table.Columns.Contains(colName))
						{
                            continue;
						}
                    }

					string colRule = ruleParts[1].Trim();

                    //test if there is suffix rules that pass information to the caller ... formattings etc.
                    int i = colRule.LastIndexOf(";");
                    // Everything after the last ';' becomes the arguments, so Title=^VP;<b>{0}</b>
                    // tests the pattern ^VP and hands back <b>{0}</b>.
                    if (i > -1)
                    {
                        //there are formatting parameters
                        try
                        {
                            appliedRuleParameters = colRule.Substring(i + 1);

                        }
                        catch { appliedRuleParameters = string.Empty; }
                        
                        colRule = colRule.Substring(0, i);
                    }

					if (SharePointOrgChart.Common.StringUtils.NotSet(colName) || SharePointOrgChart.Common.StringUtils.NotSet(colRule))
					{
						continue;
					}
					//Regex expression to evaluate whether the colTarget contains a match
					string colContent = SharePointOrgChart.Common.StringUtils.RemoveHtml(Convert.ToString(row[colName]));
					// The cell's text with HTML removed is compared first for exact equality and
					// then as a case-insensitive regular expression search, so the pattern Manager
					// also matches Senior manager.
					if (colContent.Equals(colRule))
						return true;
					if (System.Text.RegularExpressions.Regex.IsMatch(colContent, colRule, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
					{
						return true;
					}
				}
			}
			catch
			{
				return false;
			}
			return false;
		}
	}
}
