// Stands in for QuestPDF's global settings: the licence type a caller declares before it generates a
// document (AuditPdfRenderer.EnsureLicense sets it). GeneratePdf refuses to run while it is unset.
namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Professional,
    }
}
