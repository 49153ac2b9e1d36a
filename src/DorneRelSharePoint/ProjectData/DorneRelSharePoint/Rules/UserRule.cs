using System;
using System.Data;

namespace SharePointOrgChart.Rules
{
    /// <summary>
    /// A conditional format rule: a field, an operator and a value, evaluated against a chart row.
    /// </summary>
    public class UserRule
    {
        public UserRule(string field, UserRuleEnum ruleOperator, string value)
        {
            throw new NotImplementedException();
        }

        public bool Eval(DataRow row)
        {
            throw new NotImplementedException();
        }
    }
}
