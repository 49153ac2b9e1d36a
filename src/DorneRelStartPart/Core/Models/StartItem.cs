/*
 * A start item's shown text and the value sent as the start value.
 */
namespace SharePointOrgChart.DorneRelStartPart.Core.Models {
    public class StartItem {
        public string Text { get; set; }
        public string Value { get; set; }
    }
}
