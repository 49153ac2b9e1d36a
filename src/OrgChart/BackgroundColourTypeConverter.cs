using System;
using System.ComponentModel;

namespace SharePointOrgChart.OrgChart
{
    public class BackgroundColourTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            else {
                return base.CanConvertFrom(context, sourceType);
            }
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
           
            if (value is string)
            {
                string[] eciValues = ((string)value).Split(new char[] { ',' });
                global::OrgChart.Core.BackgroundImageColour[] BackgroundImageColourList = new global::OrgChart.Core.BackgroundImageColour[5];
                for (int i = 0; i < eciValues.Length; i++)
                {
                    if (i < 5)
                    {
                        BackgroundImageColourList[i] = (global::OrgChart.Core.BackgroundImageColour)Enum.Parse(typeof(global::OrgChart.Core.BackgroundImageColour), eciValues[i]);
                    }
                }
                return BackgroundImageColourList;
            }
            else
            {
                return base.ConvertFrom(context, culture, value);
            }
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                global::OrgChart.Core.BackgroundImageColour[] rdrList = value as global::OrgChart.Core.BackgroundImageColour[];
                if (rdrList == null)
                {
                    return "Did,Not,Convert";
                }
                else
                {
                    string sep = "";
                    string result = "";
                    foreach (global::OrgChart.Core.BackgroundImageColour rdr in rdrList)
                    {
                        result += sep + Enum.GetName(typeof(global::OrgChart.Core.BackgroundImageColour), rdr);
                        sep = ",";
                    }
                    return result;
                }
                
            }
            else
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }

    }
}
