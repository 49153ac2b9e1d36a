/*
 * Converts between a comma-separated string of colour names and an array of
 * OrgChart.Core.BackgroundImageColour values, so a string-valued setting can round-trip as a
 * colour array. ConvertFrom splits the text on commas and parses each name into a fixed-size
 * array. ConvertTo joins the array's names back together with commas. Any other source or
 * destination type is handed to the base TypeConverter.
 */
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
                string[] colourNames = ((string)value).Split(new char[] { ',' });
                // The result always has OrgChart.NumberOfQuickFormats slots. Names beyond that
                // count are dropped, and slots with no name keep the enum's default value; for
                // example, with four slots, "A,B" fills slots 0 and 1 and leaves slots 2 and 3 at
                // the default.
                global::OrgChart.Core.BackgroundImageColour[] BackgroundImageColourList = new global::OrgChart.Core.BackgroundImageColour[OrgChart.NumberOfQuickFormats];
                for (int i = 0; i < colourNames.Length; i++)
                {
                    if (i < OrgChart.NumberOfQuickFormats)
                    {
                        // Enum.Parse here is case-sensitive and throws on a name that is not a
                        // member of the enum, so one bad entry fails the whole conversion.
                        BackgroundImageColourList[i] = (global::OrgChart.Core.BackgroundImageColour)Enum.Parse(typeof(global::OrgChart.Core.BackgroundImageColour), colourNames[i]);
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
                global::OrgChart.Core.BackgroundImageColour[] colours = value as global::OrgChart.Core.BackgroundImageColour[];
                // A value that is not a colour array, including null, returns this fixed string
                // instead of throwing.
                if (colours == null)
                {
                    return "Did,Not,Convert";
                }
                else
                {
                    // sep starts empty so the first name gets no leading comma: two colours give
                    // "A,B", and an empty array gives an empty string.
                    string sep = "";
                    string result = "";
                    foreach (global::OrgChart.Core.BackgroundImageColour colour in colours)
                    {
                        result += sep + Enum.GetName(typeof(global::OrgChart.Core.BackgroundImageColour), colour);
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
