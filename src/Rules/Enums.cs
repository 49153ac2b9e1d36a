/*
 * Data-type tags for rules, and the comparisons a user rule can apply, with Disabled first and so
 * the default value.
 */
namespace SharePointOrgChart.Rules {

	internal enum RuleDataType {
		isNumber,
		isDate,
		isString
	}

	public enum UserRuleEnum {
		Disabled,
		Between,
		Contains,
		EndsWith,
		EqualTo,
		FromSecondList,
		GreaterThan,
		GreaterThanOrEqual,
		InList,
		IsEmpty,
		IsFalse,
		IsTrue,
		LessThan,
		LessThanOrEqual,
		MatchesRegexp,
		NotEqual,
		StartsWith
	}
}
