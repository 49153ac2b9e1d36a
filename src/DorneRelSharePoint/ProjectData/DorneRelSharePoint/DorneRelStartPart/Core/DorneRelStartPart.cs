using System;
using System.Web.UI.WebControls.WebParts;

namespace SharePointOrgChart.DorneRelStartPart.Core {
    public class DorneRelStartPart : WebPart {
        public Guid ListId { get; set; }
        public Guid ViewId { get; set; }
        public Guid ValueFieldId { get; set; }
        public Guid TextFieldId { get; set; }
    }
}
