/*
 * Serves as the bottom navigation bar of the quick-configuration wizard: it shows Previous, Next
 * and Done buttons and passes each click on as its own event. The host step sets PrevEnable and
 * NextEnabled, and OnPreRender copies them onto the buttons. The IWizardStep members do nothing
 * here: the chart property returns null, and WizardChangeStep subscriptions are dropped.
 */
#region

using System;
using System.Web.UI.WebControls;
using SharePointOrgChart.OrgChart.QuickConfig;

#endregion

namespace SharePointOrgChart.ControlTemplates.SharePointOrgChart
{
	public class QuickConfigFooter : System.Web.UI.UserControl, IWizardStep
	{

		#region Events

		// Public event
		public event EventHandler WizardDone;
		public event EventHandler NextStep;
		public event EventHandler PrevStep;

		#endregion

		#region Fields (2)

		/// <summary>
		/// Plain fields, not view state, so both reset to false on every request; the host must set
		/// them again on each request or the buttons stay hidden.
		/// </summary>
		private bool _prevEnable = false;
		private bool _nextEnabled = false;

		#endregion

		#region Properties (3)

		public bool PrevEnable
		{
			get { return _prevEnable; }
			set { _prevEnable = value; }
		}

		public bool NextEnabled
		{
			get { return _nextEnabled; }
			set { _nextEnabled = value; }
		}



		#endregion

		#region Event Handlers (11)

		protected void Page_Load(object sender, EventArgs e)
		{
		}


		/// <summary>
		/// Each flag drives both Enabled and Visible, so a disabled button is also hidden. Values
		/// set after this runs do not affect the current render.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			btnNext.Enabled = NextEnabled;
			btnPrevStep.Enabled = PrevEnable;
			btnNext.Visible = NextEnabled;
			btnPrevStep.Visible = PrevEnable;
			base.OnPreRender(e);
		}

        #endregion

        #region Data Members (5)

        protected System.Web.UI.WebControls.Button btnPrevStep;
        protected System.Web.UI.WebControls.Button btnNext;
        protected System.Web.UI.WebControls.Button btnDone;

        #endregion

        #region Event Handlers (2)

        protected void btnDone_Click(object sender, EventArgs e)
        {
            if (WizardDone != null)
                WizardDone(this, new EventArgs());
        }

        /// <summary>
        /// Unlike the other two handlers, this passes on the button's own EventArgs rather than new
        /// ones.
        /// </summary>
        protected void btnNext_Click(object sender, EventArgs e)
        {
            if (NextStep != null)
                NextStep(this, e);
        }

        protected void btnPrevStep_Click(object sender, EventArgs e)
        {
            if (PrevStep != null)
                PrevStep(this, new EventArgs());
        }

        #endregion

        #region Interface Members (7)

        OrgChart.OrgChart IWizardStep.OrgChartWebPart
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        private bool _editMode = false;

        public bool InEditMode
        {
            get { return _editMode; }
            set { _editMode = value; }
        }

        /// <summary>
        /// Empty accessors mean handlers are never stored or raised; hosts must listen to NextStep,
        /// PrevStep and WizardDone instead.
        /// </summary>
        event EventHandler IWizardStep.WizardChangeStep
        {
            add
            {
            }
            remove
            {
            }
        }

        #endregion
    }

}
