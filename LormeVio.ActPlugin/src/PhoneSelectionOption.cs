/*
 * Holds one selectable number with the record and field it came from; the dialog shows
 * DisplayName, FieldLabel and PhoneNumber and uses IsRelatedCompanyNumber for a tooltip.
 */
namespace LormeVio.ActPlugin
{
    /// <summary>
    /// Eine auswählbare Rufnummer innerhalb der Selektions-Dialogliste.
    /// </summary>
    internal sealed class PhoneSelectionOption
    {
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string DisplayName { get; set; }
        public string FieldName { get; set; }
        public string FieldLabel { get; set; }
        public string PhoneNumber { get; set; }
        public bool IsRelatedCompanyNumber { get; set; }

        public override string ToString()
        {
            // A blank label gives just the number; otherwise the result is "Mobil: " followed by
            // the number.
            return string.IsNullOrWhiteSpace(FieldLabel) ? PhoneNumber ?? string.Empty : FieldLabel + ": " + PhoneNumber;
        }
    }
}
