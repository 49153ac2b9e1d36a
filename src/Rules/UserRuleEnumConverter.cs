/*
 * Converts a comma-separated string of UserRuleEnum names to an array of UserRuleEnum values, and
 * converts such an array back to a string.
 */
using System;

namespace SharePointOrgChart.Rules
{
    public class UserRuleEnumConverter : System.ComponentModel.TypeConverter
    {
        public UserRuleEnumConverter()
        {
        }
        public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            else
                return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, 
            System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                // The result always has NumberOfQuickFormats slots: extra names are ignored, and
                // slots with no name keep the enum's default value. Enum.Parse throws on a name
                // that UserRuleEnum does not define.
                string[] arrValue = ((string)value).Split(',');
                UserRuleEnum[] rules = new UserRuleEnum[OrgChart.OrgChart.NumberOfQuickFormats];
                for (int i = 0; i < arrValue.Length; i++)
                {
                    if (i < OrgChart.OrgChart.NumberOfQuickFormats)
                    {
                        rules[i] = (UserRuleEnum)Enum.Parse(typeof(UserRuleEnum), arrValue[i]);
                    }
                }
                return rules;
            }
            else
                return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, 
            System.Globalization.CultureInfo culture, object value, System.Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                // Anything other than a UserRuleEnum array, including null, yields the fixed
                // literal below instead of an exception.
                UserRuleEnum[] arrValue = value as UserRuleEnum[];

                if (arrValue == null)
                {
                    return "Did,Not,Convert";
                }
                else
                {
                    string separator = "";
                    string result = "";

                    // Names are joined with commas and no spaces, the same format ConvertFrom
                    // splits.
                    foreach (UserRuleEnum e in arrValue)
                    {
                        result += separator + Enum.GetName(typeof(UserRuleEnum), e);
                        separator = ",";
                    }

                    return result;
                }
            }
            else
                return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
