/*
 * Holds the per-store answers and rows exchanged with head office: sync switches, per-table update
 * stamps, log entries, setup parameters, translations, layouts and closing records. Every type
 * here is flat, with no nested lists.
 */
namespace Dtos
{
    // Head office's answers about the store and the sync, and what the store sends back.

    public class SyncStoreDto
    {
        /// <summary>
        /// All five switches are plain bools, so a new instance has every one false, and an unset
        /// flag reads as disabled.
        /// </summary>
        public bool IsSyncInRegistryTablesEnabled { get; set; }
        public bool IsSyncInProductsEnabled { get; set; }
        public bool IsSyncInPriceListsEnabled { get; set; }
        public bool IsSyncInPromotionsEnabled { get; set; }
        public bool IsSyncInApplicationLogEnabled { get; set; }
    }

    public class TableUpdateDto
    {
        public string TableName { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a table name can come with no update time at all, which is distinct from
        /// any real time.
        /// </summary>
        public DateTime? LastUpdateTime { get; set; }
    }

    public class ApplicationLogDto
    {
        public int ApplicationLogId { get; set; }
        public int? StoreId { get; set; }
        public int? CashRegister { get; set; }
        public string? Process { get; set; }
        public string? Entity { get; set; }
        public string? Message { get; set; }
        public bool Success { get; set; }
        /// <summary>
        /// A required DateTime, so an entry built without it holds DateTime.MinValue rather than
        /// null. Success likewise defaults to false.
        /// </summary>
        public DateTime LogTime { get; set; }
    }

    public class StoreSetupDto
    {
        public int StoreSetupId { get; set; }
        public int? StoreId { get; set; }
        /// <summary>
        /// StoreId and CashRegister are both nullable, so a parameter row can come with neither a
        /// store nor a register.
        /// </summary>
        public int? CashRegister { get; set; }
        public string? ParameterName { get; set; }
        public string? ParameterAttribute { get; set; }
        public string? ParameterValue { get; set; }
        public bool? IsSystemSetting { get; set; }
    }

    public class TranslationDto
    {
        public int TranslationId { get; set; }
        public string? Category { get; set; }
        public string? Key { get; set; }
        public string? Name { get; set; }
    }

    public class LayoutDto
    {
        public int LayoutId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
    }

    public class StoreLayoutDto
    {
        public int StoreLayoutId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
    }

    public class SessionDto
    {
        public int SessionId { get; set; }
    }

    public class AttachmentDto
    {
        public int AttachmentId { get; set; }
    }

    public class ProgressiveDto
    {
        public int ProgressiveId { get; set; }
        public int? StoreId { get; set; }
        public string? KeyTable { get; set; }
    }

    public class StoreMonthCloseDto
    {
        public int StoreMonthCloseId { get; set; }
        public int? StoreId { get; set; }
    }

    public class StoreYearCloseDto
    {
        public int StoreYearCloseId { get; set; }
        public int? StoreId { get; set; }
    }
}
