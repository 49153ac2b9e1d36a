/*
 * Implements the wizard step that points the org chart at its data: either a SharePoint list,
 * chosen through cascading list, view, key and manager drop-downs with optional text overrides, or
 * a database connection and query. Picking a list fills the views, and picking a view fills the
 * key and manager lists from that view's visible fields. At pre-render the panel for the chart's
 * DataSourceType is shown, and saved settings are restored unless the user changed a selection on
 * this request. The footer buttons call savePart, which copies the inputs onto the chart, saves
 * them through WizardHelper and raises WizardChangeStep except when finishing.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.WebControls;
using System.Drawing.Design;
using SharePointOrgChart.OrgChart;

#endregion

namespace SharePointOrgChart.ControlTemplates.SharePointOrgChart
{
	public partial class QuickConfigStepTwo : System.Web.UI.UserControl, global::SharePointOrgChart.OrgChart.QuickConfig.IWizardStep
	{
		#region Fields

		/// <summary>
		/// Set by either drop-down change handler so that OnPreRender does not overwrite the user's
		/// new choice with the saved settings; it is false again on each new request.
		/// </summary>
		bool _userMadeSelection = false;
		/// <summary>
		/// Supplied by the host through IWizardStep; while null, both panels stay hidden and
		/// savePart does nothing.
		/// </summary>
		OrgChart.OrgChart _oc = null;

		#endregion

		#region IWizardStep Members

		OrgChart.OrgChart global::SharePointOrgChart.OrgChart.QuickConfig.IWizardStep.OrgChartWebPart
		{
			get
			{
				return _oc;
			}
			set
			{
				_oc = value;
			}
		}

		private bool _editMode = false;
		public bool InEditMode
		{
			get { return _editMode; }
			set { _editMode = value; }
		}

		public event EventHandler WizardDone;
		public event EventHandler WizardChangeStep;

		#endregion

		#region ASP.NET Webform Events (4)

		protected override void OnInit(EventArgs e)
		{

			// The placeholder's value is the empty-Guid string, which the change handlers treat as
			// "no list". Other items use the list title as their value, which is later used to
			// index Web.Lists. Only lists that are not hidden and have the Issue or GenericList
			// base type are offered.
			if ((!IsPostBack) || (drpLists.Items.Count == 0))
			{

			    drpLists.Items.Add(new ListItem("-- Choose List --", Guid.Empty.ToString()));

			    foreach (SPList list in SPContext.Current.Web.Lists)
				{

				    if (list.Hidden)
                        continue;
                    if (list.BaseType != SPBaseType.Issue && list.BaseType != SPBaseType.GenericList)
                      continue;
                    
                    drpLists.Items.Add(new ListItem(list.Title, list.Title));
				}
			}
			base.OnInit(e);
		}



		/// <summary>
		/// Event subscriptions do not survive postbacks, so the footer and drop-down handlers are
		/// wired again on every request, and both footer buttons are enabled here.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			QuickConfigFooter1.WizardDone += new EventHandler(QuickConfigFooter1_WizardDone);
			QuickConfigFooter1.NextStep += new EventHandler(QuickConfigFooter1_NextStep);
			QuickConfigFooter1.PrevStep += new EventHandler(QuickConfigFooter1_PrevStep);
			QuickConfigFooter1.NextEnabled = true;
			QuickConfigFooter1.PrevEnable = true;

			drpLists.SelectedIndexChanged += new EventHandler(OnSharePointListDropDownChanged);
			drpView.AutoPostBack = true;
			drpView.SelectedIndexChanged += new EventHandler(OnViewDropDownChanged);

		}

		private void OnViewDropDownChanged(object sender, EventArgs e)
		{
			_userMadeSelection = true;
			if (drpLists.SelectedValue != Guid.Empty.ToString())
			{
				SPList list = SPContext.Current.Web.Lists[drpLists.SelectedValue];
				populatePrimaryKeyAndManager(list, drpView.SelectedItem.Text);
			}
		}

		/// <summary>
		/// The view list is cleared first, so choosing the placeholder leaves views, key and
		/// manager unchanged but the view list empty.
		/// </summary>
		private void OnSharePointListDropDownChanged(object sender, EventArgs e)
		{
			_userMadeSelection = true;
			drpView.Items.Clear();
			if (drpLists.SelectedValue != Guid.Empty.ToString())
			{
				SPList list = SPContext.Current.Web.Lists[drpLists.SelectedValue];
				populateViewDropDownList(list);
			}
		}

		/// <summary>
		/// Each item's text is the view title and its value is the view Url, which savePart stores.
		/// The first view is used to fill key and manager, so they match the view the drop-down
		/// shows by default.
		/// </summary>
		private void populateViewDropDownList(SPList l)
		{
			drpView.Items.Clear();
			foreach (SPView v in l.Views)
			{
				if (v.Hidden)
					continue;
				else
					drpView.Items.Add(new ListItem() { Text = v.Title, Value = v.Url });
			}
			if (drpView.Items.Count > 0)
				populatePrimaryKeyAndManager(l, drpView.Items[0].Text);
		}


		/// <param name="ViewName">The name of the SharePoint LIST View</param>
		private void populatePrimaryKeyAndManager(SPList list, string ViewName)
		{
			// Nothing is cleared when there are no views, so key and manager keep their previous
			// items.
			if (drpView.Items.Count == 0)
				return;

			drpPrimaryKey.Items.Clear();
			drpManager.Items.Clear();

			/* Populate drop down controls for Primary Key and Manager. */
			try
			{
				// The view is looked up by title. Any failure here, such as a missing view, leaves
				// both drop-downs empty and is swallowed by the outer catch.
				SPView view = list.Views[ViewName];
				foreach (string viewFieldName in view.ViewFields)
				{
					try
					{
						// Each item uses the field Title as both text and value, so the saved
						// PrimaryKey and ManagerId are display names. If a single field fails, its
						// exception message is added to the manager list only.
						SPField viewField = list.Fields.GetField(viewFieldName);
						if (viewField.Hidden)
							continue;

						drpManager.Items.Add(new ListItem(viewField.Title, viewField.Title));
						drpPrimaryKey.Items.Add(new ListItem(viewField.Title, viewField.Title));
					}
					catch (Exception e)
					{
						drpManager.Items.Add(e.Message);
					}
				}
			}
			catch 
			{
			}
		}
		#endregion

		protected override void OnPreRender(EventArgs e)
		{
			QuickConfigHeader1.InEditMode = InEditMode;
			
			/* Hide all panels */
			this.pnlExistingList.Visible = false;
			this.pnlDatabase.Visible = false;
			/*-------------------*/

			if (_oc != null)
			{
				this.pnlExistingList.Visible = _oc.DataSourceType == OrgChart.OrgChart.DataSourceOptions.SharePointList;
				this.pnlDatabase.Visible = _oc.DataSourceType == OrgChart.OrgChart.DataSourceOptions.Database;

				if (_oc.DataSourceType == OrgChart.OrgChart.DataSourceOptions.Database)
				{
					this.txtConnnection.Text = _oc.DatabaseConnectionString;
					this.txtQuery.Text = _oc.DatabaseQuery;
					this.txtDBManager.Text = _oc.ManagerId;
					this.txtDBPK.Text = _oc.PrimaryKey;
				}
				else
				{

					try
					{
						// Saved settings are restored only when a list URL is stored and the user
						// has not changed a drop-down on this request.
						if ((Common.StringUtils.IsSet(_oc.UrlForList)) && (!_userMadeSelection))
						{
							// The list is resolved from the stored URL and then matched to a
							// drpLists item by title, ignoring case.
							SPList l = SPContext.Current.Web.GetListFromUrl(SharePointListHelper.ResolveListName(_oc.UrlForList));
							foreach (ListItem li in drpLists.Items)
							{
								if (li.Value.ToLower() == l.Title.ToLower())
								{
									li.Selected = true;
									break;
								}
							}
							try
							{
								// Order matters: views must exist before the saved view is
								// selected, and key and manager must be filled from that selected
								// view before their saved values are selected. Any exception
								// silently skips the remaining steps.
								populateViewDropDownList(l);
								setListSelectedValue(drpView, _oc.UrlForList);
								populatePrimaryKeyAndManager(l, drpView.SelectedItem.Text);
								setListSelectedValue(drpManager, _oc.ManagerId);
								setListSelectedValue(drpPrimaryKey, _oc.PrimaryKey);
							}
							catch
							{
							}
						}
					}
					catch
					{
					}
				}
			}
			base.OnPreRender(e);
		}

		/// <summary>
		/// Does nothing on a null list, an empty value or a list with no items. A value ending in
		/// ".aspx" selects the first item whose value it contains; for example, a saved
		/// "/X/AllItems.aspx" matches the item "X/AllItems.aspx", since savePart adds the leading
		/// slash. Any other value needs an exact match, ignoring case.
		/// </summary>
		private void setListSelectedValue(DropDownList dropDownList, string orgChartValue)
		{
			if (dropDownList == null)
				return;
			if (String.IsNullOrEmpty(orgChartValue))
				return;
			if (dropDownList.Items.Count == 0)
				return;

			try
			{
				//if orgchart value is a page, just match the pagename
				bool isPage = orgChartValue.ToLower().EndsWith(".aspx");
				foreach (ListItem i in dropDownList.Items)
				{
					if (isPage)
					{
						if (orgChartValue.ToLower().Contains(i.Value.ToLower()))
						{
							i.Selected = true;
							break;
						}
					}
					else
					{
						if (i.Value.ToLower().Equals(orgChartValue.ToLower()))
						{
							i.Selected = true;
							break;
						}
					}
				}
			}
			catch
			{
			}
		}

		private void QuickConfigFooter1_PrevStep(object sender, EventArgs e)
		{
			savePart(OrgChart.OrgChart.QuickConfigEnum.Start);
		}

		/// <summary>
		/// The target step is stored before the fields are copied. For a list source, drop-down
		/// values are written first and then replaced by any non-empty text box. User profile and
		/// Active Directory sources have nothing to copy here, and any other source type throws.
		/// </summary>
		private void savePart(global::SharePointOrgChart.OrgChart.OrgChart.QuickConfigEnum step)
		{
			if (_oc != null)
			{
				_oc.QuickStartConfiguration = step;
				switch (_oc.DataSourceType)
				{
					case OrgChart.OrgChart.DataSourceOptions.Database:
						_oc.DatabaseConnectionString = this.txtConnnection.Text;
						_oc.DatabaseQuery = txtQuery.Text;
						_oc.PrimaryKey = txtDBPK.Text;
						_oc.ManagerId = txtDBManager.Text;
						break;
					case OrgChart.OrgChart.DataSourceOptions.SharePointList:
						_oc.UrlForList = "/" + drpView.SelectedValue;
						_oc.PrimaryKey = drpPrimaryKey.SelectedValue;
						_oc.ManagerId = drpManager.SelectedValue;
						if (!String.IsNullOrEmpty(txtListName.Text))
						{
							_oc.UrlForList = txtListName.Text;
						}
						if (!String.IsNullOrEmpty(txtPrimaryKey.Text))
						{
							_oc.PrimaryKey = txtPrimaryKey.Text;
						}
						if (!String.IsNullOrEmpty(txtManager.Text))
						{
							_oc.ManagerId = txtManager.Text;
						}
						break;
					case OrgChart.OrgChart.DataSourceOptions.UserProfile:
						break;
					case OrgChart.OrgChart.DataSourceOptions.ActiveDirectory:
						break;
					default:
						throw new Exception("Unknown Data Source Type");
				}

				OrgChart.QuickConfig.WizardHelper.SaveStep(_oc, step);

				// Done skips WizardChangeStep; QuickConfigFooter1_WizardDone raises WizardDone
				// after the save instead.
				if (step != OrgChart.OrgChart.QuickConfigEnum.Done)
				{
					if (WizardChangeStep!= null)
						WizardChangeStep(this, new EventArgs());
				}
			}
		}
		private void QuickConfigFooter1_NextStep(object sender, EventArgs e)
		{
			savePart(OrgChart.OrgChart.QuickConfigEnum.ShowColumns);
		}

		private void QuickConfigFooter1_WizardDone(object sender, EventArgs e)
		{
			savePart(OrgChart.OrgChart.QuickConfigEnum.Done);
			if (WizardDone != null)
				WizardDone(this, e);
		}
	}
}
