/*
 * Edits four Guid settings of a DorneRelStartPart web part: a source list, one of its views, a
 * value field and a text field. CreateChildControls builds cascading drop-downs inside a panel
 * created by reflection. Choosing a list posts back and refills the view and field drop-downs, and
 * choosing a view narrows the field drop-downs to that view's columns. SyncChanges copies the
 * part's stored ids into the controls, rebuilding the dependent lists before selecting in them,
 * and ApplyChanges parses the selections back into the part. Every option value is a Guid string,
 * with Guid.Empty marking the placeholder entries.
 */
using System;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Xml;

namespace SharePointOrgChart.DorneRelStartPart.Core
{
	public class ChartDataSourceEditor : EditorPart
	{
		public string PartID
		{
			set
			{
				_partId = value;
			}
			get
			{
				return _partId;
			}
		}

		private System.Web.UI.WebControls.Panel propertyPanel	;
		private string _partId	;
		/// <summary>
		/// CreateChildControls builds the TPPanel from this assembly through CreateInstance, using
		/// the public-instance binding flags below.
		/// </summary>
		System.Reflection.Assembly spAssembly	= System.Reflection.Assembly.Load("Microsoft.SharePoint, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");	
		protected System.Web.UI.WebControls.Panel ControlPanel = new System.Web.UI.WebControls.Panel();	
		System.Web.UI.WebControls.DropDownList _listValue	= null;	
		System.Web.UI.WebControls.DropDownList _listText	= null;	
		System.Web.UI.WebControls.DropDownList _lists	= null;	
		System.Web.UI.WebControls.DropDownList _viewsList	= null;	
		System.Reflection.BindingFlags bindingFlags	= System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public	;

		public ChartDataSourceEditor(string PartID, string Title)
		{
			// ID comes from the constructor argument; the PartID property's backing field is not
			// set here.
			ID		= PartID;
			this.Title	= Title;
			// The panel's id attribute takes the editor's ClientID as it stands at construction
			// time.
			ControlPanel.Attributes["id"] = this.ClientID;
			ControlPanel.Style.Add("padding", "1px");
			ChromeType		= PartChromeType.None;
		}
		
        public override bool ApplyChanges() {
            EnsureChildControls();
            DorneRelStartPart wp = (DorneRelStartPart)WebPartToEdit;
            // If any drop-down holds a value that is not a Guid, all four ids are reset together,
            // never a partial mix. For example, with no list chosen the views drop-down is empty,
            // SelectedValue is an empty string, new Guid throws, and ListId, ViewId, ValueFieldId
            // and TextFieldId all become Guid.Empty.
            try {
                wp.ListId = new Guid(_lists.SelectedValue);
                wp.ViewId = new Guid(_viewsList.SelectedValue);
                wp.ValueFieldId = new Guid(_listValue.SelectedValue);
                wp.TextFieldId = new Guid(_listText.SelectedValue);
            }catch {
                wp.ListId = Guid.Empty;
                wp.ViewId = Guid.Empty;
                wp.ValueFieldId = Guid.Empty;
                wp.TextFieldId = Guid.Empty;
            }
            return true;        
        } 
		 
		public override void SyncChanges() {
			EnsureChildControls();
			DorneRelStartPart wp = (DorneRelStartPart)WebPartToEdit;
            // The stored ListId is matched against option values, which are Guid strings; an id
            // with no matching option leaves the current selection unchanged.
            ListItem li = _lists.Items.FindByValue(wp.ListId.ToString());

			//Set the default list.
            if (li != null)
            {
                li.Selected = true;
            }

			//Update the List View dropdown
			_viewsList.Items.Clear();

            // The view and field drop-downs are emptied before populateFieldsDropDownList refills
            // them for the stored list, and the selections below must come after that refill; if
            // the list cannot be loaded they stay empty and nothing gets selected.
            _listText.Items.Clear();
            _listValue.Items.Clear();

			//Populate the drop-down lists for fields - Display & Value
			populateFieldsDropDownList(wp.ListId);

			//Set default values for Views, Text & Value 
            li = _viewsList.Items.FindByValue(wp.ViewId.ToString());
            // Each saved id is looked up among the rebuilt options; a view or field that is no
            // longer offered is simply left unselected.
            if (li != null)
            {
                li.Selected = true;
            }
			

            li = _listValue.Items.FindByValue(wp.ValueFieldId.ToString());
            if (li != null)
            {
                li.Selected = true;
            }

            li = _listText.Items.FindByValue(wp.TextFieldId.ToString());
            if (li != null)
            {
                li.Selected = true;
            }
		}

		private void dottedLine()
		{
			dottedLine(ControlPanel);
		}

		private void dottedLine(Panel panel)
		{
			// Adds a full-width separator div styled by the UserDottedLine class.
			panel.Controls.Add(new LiteralControl("<div style='width:100%' class='UserDottedLine'></div>"));
		}

		private void addLabel(string lab, string tip)
		{
			addLabel(ControlPanel, lab, tip);
		}

		private void addLabel(Panel panel, string lab, string tip)
		{
			// lab and tip are concatenated into the markup without encoding, so a label may carry
			// HTML such as the <br/> spacer used in CreateChildControls.
			panel.Controls.Add(new LiteralControl("<div class=\"UserSectionHead\"><label  title=\"" + tip + "\">" + lab + "</label></div>"));
		}

		protected override void CreateChildControls()
		{
			base.CreateChildControls();

			// TPPanel is built with the editor's Title, ControlPanel and false as constructor
			// arguments; ControlPanel itself is only passed to it, and only propertyPanel is added
			// to Controls.
			propertyPanel	= (Panel)spAssembly.CreateInstance("Microsoft.SharePoint.WebPartPages.TPPanel",false,bindingFlags,null,new object[]{Title,ControlPanel,false},null,null);

			Controls.Add(propertyPanel);
			ControlPanel.CssClass = "UserGeneric";

			addLabel("<br/>", "");
			addLabel(ControlPanel, "Select list for the Start Part", "Select a list as the source of the Start Part");
			_lists	= new DropDownList();
			// AutoPostBack makes a list choice post back at once, so PopulateFields refills the
			// views and fields before the user continues.
			_lists.AutoPostBack = true;
			_lists.SelectedIndexChanged += new System.EventHandler(PopulateFields);
			_lists.ID = "Lists";
			ControlPanel.Controls.Add(_lists);

            // The placeholder's value is Guid.Empty as a string, which parses in ApplyChanges and
            // stores an empty ListId; hidden lists of the current web are skipped.
            _lists.Items.Add(new ListItem("-- Choose List --", Guid.Empty.ToString()));
            foreach (SPList list in SPContext.Current.Web.Lists)
            {
                if (list.Hidden)
                    continue;
                _lists.Items.Add(new ListItem(list.Title, list.ID.ToString()));
            }

			dottedLine(ControlPanel);
			
			//Create the drop-down for views
			_viewsList = new DropDownList();
			// A view choice posts back to ViewChanged, which limits the value and text options to
			// that view's columns.
			_viewsList.SelectedIndexChanged +=new EventHandler(ViewChanged);
			_viewsList.AutoPostBack = true;
			ControlPanel.Controls.Add(_viewsList);

			//Create the value column editor
			addLabel(ControlPanel, "Select column for Value", "Select a column for the Value");
			// The value and text drop-downs do not post back; their selections are read only in
			// ApplyChanges.
			_listValue = new DropDownList();
			ControlPanel.Controls.Add(_listValue);

			dottedLine(ControlPanel);

			//Create the text column editor
			addLabel(ControlPanel, "Select column Text", "Select a column for the text.");
			_listText = new DropDownList();
			ControlPanel.Controls.Add(_listText);

			dottedLine(ControlPanel);
		}

		/// <summary>
		/// Populate: the dropdown list for the fields once the list has been selected.
		/// </summary>
		private void PopulateFields(object sender, EventArgs e)
		{
			EnsureChildControls();

			// sender is the lists drop-down; if GetList throws for the chosen id,
			// populateFieldsDropDownList clears the dependent drop-downs instead of filling them.
			DropDownList list = (DropDownList)sender;
			populateFieldsDropDownList(new Guid(list.SelectedValue));
		}

		private void ViewChanged(object sender, EventArgs e)
		{		
			DropDownList viewsDropDown = (DropDownList)sender;				
			// List and view come from the current selections; ViewFields yields names that may be
			// XML-encoded, so each is decoded before the lookup.
			SPList spList = SPContext.Current.Web.Lists.GetList(new Guid(_lists.SelectedValue), true);
            SPView spView = spList.Views[new Guid(viewsDropDown.SelectedValue)];

			//Clear out the values of Text and Value
			_listValue.Items.Clear();
			_listValue.Items.Add(new ListItem("-- Choose Field --", Guid.Empty.ToString()));   
			_listText.Items.Clear();
			_listText.Items.Add(new ListItem("-- Choose Field --", Guid.Empty.ToString()));    
			
			foreach (string viewFieldName in spView.ViewFields)
			{
				SPField field = null;
				// The Fields indexer is tried first, and GetFieldByInternalName is the fallback
				// when that throws.
				try
				{
					field = spList.Fields[XmlConvert.DecodeName(viewFieldName)];
				}
				catch
				{
					field = spList.Fields.GetFieldByInternalName(XmlConvert.DecodeName(viewFieldName));
				}
				if (field.Hidden)
					continue;

				// Both drop-downs get the same options, showing the field Title and using the
				// field Id as the value ApplyChanges parses.
				_listValue.Items.Add(new ListItem(field.Title, field.Id.ToString()));
				_listText.Items.Add(new ListItem(field.Title, field.Id.ToString()));
			}
		}

        private void populateFieldsDropDownList(Guid ListId)
		{			
			SPList spList = null;
			try
			{
				// Any exception from GetList empties all three dependent drop-downs, with no
				// placeholder entries, and returns.
				spList = SPContext.Current.Web.Lists.GetList(ListId, true);
			}
			catch (Exception)
			{
				//No list: clear out the views and fields of the previous one
				_viewsList.Items.Clear();
				_listValue.Items.Clear();
				_listText.Items.Clear();
				return;
			}

			//Clear out the Views List and populate it with the views of the new list.
			_viewsList.Items.Clear();
			// Only non-hidden views are offered and no placeholder is added, so the first view is
			// shown as selected until one is chosen.
			foreach (SPView spView in spList.Views)
			{
				if (spView.Hidden)
					continue;
				_viewsList.Items.Add(new ListItem(spView.Title, spView.ID.ToString()));
			}

			//Clear out the values of Text and Value
			_listValue.Items.Clear();
			_listValue.Items.Add(new ListItem("-- Choose Field --", Guid.Empty.ToString()));   
			_listText.Items.Clear();
			_listText.Items.Add(new ListItem("-- Choose Field --", Guid.Empty.ToString()));    
			
			// Unlike ViewChanged, this offers every non-hidden field of the list, not just the
			// columns of one view.
			foreach (SPField spField in spList.Fields)
			{
				if (spField.Hidden)
					continue;
				_listValue.Items.Add(new ListItem(spField.Title, spField.Id.ToString()));
				_listText.Items.Add(new ListItem(spField.Title, spField.Id.ToString()));
			}
		}
	}
}
