/*
 * Builds CSV text from rows of named values, and renders the link to the export page. The chart
 * constructor is for rendering, where CreateChildControls must run before OnPreRender. The
 * cache-key constructor is for LoadData followed by Export.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using OrgChart.Core;
using SharePointOrgChart.Common;
namespace SharePointOrgChart.OrgChart {
	public class CsvExport {
		private readonly Page _page;
		private readonly OrgChart _chart;
		/// <summary>
		/// Set only by the cache-key constructor, and used by LoadData.
		/// </summary>
		private readonly string CacheKey;
		private HtmlAnchor _link;
		/// <summary>
		/// Column order for the header and every row, in order of first assignment.
		/// </summary>
		private List<string> fields = new List<string>();
		private List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

		public CsvExport(OrgChart chart) {
			_page = chart.Page;
			_chart = chart;
		}



		public CsvExport(string cacheKey) {
			CacheKey = cacheKey;

		}




		public void CreateChildControls(ControlCollection controlCollection) {


			HtmlImage img = new HtmlImage();
			img.EnableViewState = false;
			img.Alt = "Export";
			img.Src = "/_layouts/images/SharePointOrgChart/ExportToExcel.jpg";
			img.Border = 0;
			img.ID = string.Empty;

			_link = new HtmlAnchor();
			_link.EnableViewState = false;
			_link.Controls.Add(img);
			_link.ID = string.Empty;
			_link.Target = "ExportExcel";
			controlCollection.Add(_link);

		}

		public void OnPreRender() {
			if (_chart.ShowExportToExcel) {
				_link.HRef = ExportLink;
				_link.Visible = true;
			}
			else {
				_link.Visible = false;
			}
		}


		public string ExportLink {
			get {
				// The key is the chart's cache key plus "_CSV"; FIELDS is added, URL-encoded, only
				// when ColumnsToExport is set.
				return StringUtils.NotSet(_chart.ColumnsToExport) ? string.Format("/_layouts/SharePointOrgChart/ExportToExcel.aspx?KEY={0}", _chart.CacheKey + "_CSV") : string.Format("/_layouts/SharePointOrgChart/ExportToExcel.aspx?KEY={0}&FIELDS={1}", _chart.CacheKey + "_CSV", HttpUtility.UrlEncode(_chart.ColumnsToExport));
			}
		}



		private Dictionary<string, object> currentRow {
			get { return rows[rows.Count - 1]; }
		}

		/// <summary>
		/// Writes into the last added row, so AddRow must come first; with no rows, currentRow
		/// throws.
		/// </summary>
		public object this[string field] {
			set {
				if (!fields.Contains(field))
					fields.Add(field);
				currentRow[field] = value;
			}
		}

		public void AddRow() {
			rows.Add(new Dictionary<string, object>());
		}

		/// <summary>
		/// Null and SQL-null become empty, and midnight times keep only the date. Text with a
		/// comma, quote or line break is quoted with inner quotes doubled, so a"b,c becomes
		/// "a""b,c".
		/// </summary>
		private string MakeValueCsvFriendly(object value) {
			if (value == null) return "";
			if (value is INullable && ((INullable)value).IsNull) return "";

			if (value is DateTime) {
				//Treat datetime specially (to remove times in common cases...)
				if (((DateTime)value).TimeOfDay.TotalSeconds == 0.0)
					return ((DateTime)value).ToString("yyyy-MM-dd");
				else
					return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
			}

			string output = value.ToString();
			//CSV: double-up any double-quotes, and wrap the string in double-quotes
			if (output.Contains(",") || output.Contains("\"") || output.Contains("\n") || output.Contains("\r")) output = '"' + output.Replace("\"", "\"\"") + '"';
			return output;
		}

		/// <summary>
		/// HTML is stripped from strings before escaping, and every row needs a value for every
		/// field or the lookup throws.
		/// </summary>
		public string Export() {

			StringBuilder sb = new StringBuilder();

			foreach (string field in fields) {
				sb.Append(field).Append(",");
			}
			sb.AppendLine();

			foreach (Dictionary<string, object> row in rows) {
				foreach (string field in fields) {
					object value = row[field] is string ? StringUtils.RemoveHtml((string)row[field]) : row[field];
					sb.Append(MakeValueCsvFriendly(value)).Append(",");
				}
				sb.AppendLine();
			}

			return sb.ToString();


		}

		internal void Export(System.Web.HttpResponse Response) {
			Response.Write(Export());
		}

		/// <summary>
		/// Throws if the cache entry is missing, is not a list of chart items, or is empty. With no
		/// field list, it uses every column of the first item's table.
		/// </summary>
		internal void LoadData(string fields) {
			List<OrgChartItem> data = System.Web.HttpRuntime.Cache.Get(CacheKey) as List<OrgChartItem>;

			if (data == null) throw new Exception("Could not retrieve: " + CacheKey);
			if (data.Count == 0) throw new Exception("Nothing to export");
			string fieldNames = string.Empty;

			if (StringUtils.NotSet(fields)) {
				string separator = "";

				//Load All		
				foreach (System.Data.DataColumn c in data[0].DataItem.Table.Columns) {	
					fieldNames += separator + c.ColumnName;
					separator = ",";
				}
			}
			else {
				fieldNames = fields;
			}


			foreach (OrgChartItem itm in data) {
				AddRow();
				foreach (string field in fieldNames.Split(',')) {
					this[field] = itm.DataItem[field];
				}
			}

		}
	}
}
