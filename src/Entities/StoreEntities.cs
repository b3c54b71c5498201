/*
 * Declares the store's own bookkeeping rows: a per-table time (TableUpdate), a log of what each
 * process did, per-partner execution stamps, setup parameters, translations and layouts. Of these,
 * MappingProfile fills Translation, StoreSetup, Layout and StoreLayout from DTOs, and maps
 * ApplicationLog, Session, Attachment, Progressive, StoreMonthClose and StoreYearClose toward
 * DTOs.
 */
namespace Entities.Entities
{
    // The store's own bookkeeping of the sync.

    public class TableUpdate
    {
        /// <summary>
        /// The table name is the key and starts empty, so there is one row per name, each holding
        /// the LastUpdateTime recorded for that table.
        /// </summary>
        public string TableName { get; set; } = string.Empty;
        public DateTime? LastUpdateTime { get; set; }
    }

    public class ApplicationLog
    {
        public int ApplicationLogId { get; set; }
        public int? StoreId { get; set; }
        public int? CashRegister { get; set; }
        public string? Process { get; set; }
        public string? Entity { get; set; }
        public string? Message { get; set; }
        public bool Success { get; set; }
        /// <summary>
        /// LogTime and Success are not nullable, so an entry built without them holds
        /// DateTime.MinValue and false.
        /// </summary>
        public DateTime LogTime { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class IntegrationTimestamp
    {
        public int IntegrationTimestampId { get; set; }
        public string? Partner { get; set; }
        public string? EntityName { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Timestamp, LastExecutionNumber and LastExecutionTime are non-nullable, so a new row
        /// starts at DateTime.MinValue, 0 and DateTime.MinValue until each is set.
        /// </summary>
        public int LastExecutionNumber { get; set; }
        public DateTime LastExecutionTime { get; set; }
    }

    public class StoreSetup
    {
        public int StoreSetupId { get; set; }
        public int? StoreId { get; set; }
        public int? CashRegister { get; set; }
        public string? ParameterName { get; set; }
        public string? ParameterAttribute { get; set; }
        /// <summary>
        /// Every setup value is held as a string?, so a reader converts it to its own type and must
        /// handle null.
        /// </summary>
        public string? ParameterValue { get; set; }
        public bool? IsSystemSetting { get; set; }
    }

    public class Translation
    {
        public int TranslationId { get; set; }
        public string? Category { get; set; }
        public string? Key { get; set; }
        public string? Name { get; set; }
    }

    public class Layout
    {
        public int LayoutId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
    }

    public class StoreLayout
    {
        public int StoreLayoutId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
    }

    public class ProducerLinesToDownload
    {
        public int ProducerLineId { get; set; }
    }

    public class Session
    {
        public int SessionId { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class TransactionsSignature
    {
        public int TransactionSignatureId { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class Attachment
    {
        public int AttachmentId { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class Progressive
    {
        public int ProgressiveId { get; set; }
        public int? StoreId { get; set; }
        /// <summary>
        /// KeyTable is a string? and StoreId an int?, so a row can name a table and a store, either
        /// or both of which may be null.
        /// </summary>
        public string? KeyTable { get; set; }
    }

    public class StoreMonthClose
    {
        public int StoreMonthCloseId { get; set; }
        public int? StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class StoreYearClose
    {
        public int StoreYearCloseId { get; set; }
        public int? StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }
}
