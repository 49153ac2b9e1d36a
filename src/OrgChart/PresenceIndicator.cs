/*
 * Adds a string column to a DataTable that holds, for each row, HTML markup for a presence icon
 * tied to that row's email address. AddIndicatorsToTable reads the address from a named column of
 * every row and passes it to AddPresenceIndicatorToRow. That method adds the column when it is
 * first needed and stores the markup from ToHtml.
 */
using System;
using System.Data;
using System.Web;
using SharePointOrgChart.Common;

namespace SharePointOrgChart.OrgChart
{
    public class PresenceIndicator
    {
        public const string PresenceIndicatorColumn = "PresenceIndicator";

        /// <summary>
        /// {0} receives the encoded address as the sip attribute, and {1} receives the number that
        /// makes the img id imn_{1},type=sip.
        /// </summary>
        const string IndicatorHtml = "<span>\r\n <span class='ms-imnSpan'>\r\n   <a href='#' onclick='IMNImageOnClick(event);return false;' class='ms-imnlink ms-spimn-presenceLink'>\r\n    <span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'><img name='imnmark' title='' ShowOfflinePawn='1' class='ms-spimn-img ms-spimn-presence-disconnected-10x10x32' src='/_layouts/15/images/spimn.png?rev=23' alt='User Presence' sip='{0}' id='imn_{1},type=sip' />\r\n   </span>\r\n  </a>\r\n</span>\r\n";

        public PresenceIndicator() { }

        public void AddIndicatorColumnToTable(DataTable data)
        {
            if (data.Columns.Contains(PresenceIndicatorColumn)) return;
            data.Columns.Add(PresenceIndicatorColumn, typeof(string));
        }

        public void AddPresenceIndicatorToRow(string emailAddress, DataRow data)
        {
            // A null or empty address leaves the row unchanged and adds no column.
            if (string.IsNullOrEmpty(emailAddress)) return;
            if (!data.Table.Columns.Contains(PresenceIndicatorColumn))
            {
                // only add the column if it is needed, so the code will work for deployments
                // without presence indicators.
                AddIndicatorColumnToTable(data.Table);
            }
            data[PresenceIndicatorColumn] = ToHtml(emailAddress);
        }

        public static string ToHtml(string emailAddress)
        {
        
            // make the sip unique, otherwise links may not work in some browsers, notably IE9
            Guid guid = Guid.NewGuid();
            // A new Guid per call gives repeated addresses different ids. The sum can overflow and
            // wrap to a negative number in unchecked arithmetic, which still formats as text.
            int sip = 100 + emailAddress.GetHashCode() + guid.GetHashCode();
      
            return string.Format(IndicatorHtml, HttpUtility.HtmlAttributeEncode(emailAddress), sip.ToString());
        }

        public void AddIndicatorsToTable(string emailAddress, DataTable data)
        {
            if (StringUtils.NotSet(emailAddress)) return;
            if (data == null) return;

            // The parameter is used here as a column name. A DBNull value converts to an empty
            // string, so such rows get no markup.
            foreach (DataRow row in data.Rows) AddPresenceIndicatorToRow(Convert.ToString(row[emailAddress]), row);
        }

    }
}
