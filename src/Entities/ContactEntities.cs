/*
 * Defines the stored customer records. They mirror the contact DTOs but add navigation properties
 * to related entities and, on several types, a TransferTime the DTOs do not carry. Three types
 * implement ILastUpdateTime or IModifyTime, so code written against those interfaces can treat
 * them alike.
 */
namespace Entities.Entities
{
    // Customers and what the store records about them.

    public class Contact
    {
        public int ContactId { get; set; }
        public int? CompanyId { get; set; }
        public bool BussinessPartner { get; set; }
        public bool? IsFinal { get; set; }
        public int? CustomerTypeId { get; set; }
        /// <summary>
        /// Navigation to the customer type. CustomerType carries its own nullable IsFinal beside
        /// this contact's IsFinal, and the two are separate values.
        /// </summary>
        public CustomerType? CustomerType { get; set; }
        public int? FidelityCardId { get; set; }
        public FidelityCard? FidelityCard { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class CustomerType
    {
        public int CustomerTypeId { get; set; }
        public bool? IsFinal { get; set; }
    }

    public class FidelityCard
    {
        public int FidelityCardId { get; set; }
    }

    public class AlternativeAddress
    {
        /// <summary>
        /// Named AlternativeAddressesId, while AlternativeAddressDto calls its key
        /// AlternativeAddressId, so copying between them must pair the two explicitly.
        /// </summary>
        public int AlternativeAddressesId { get; set; }
        public int? ContactId { get; set; }
    }

    public class ContactClusterDetail : ILastUpdateTime
    {
        public int ContactClusterDetailId { get; set; }
        public int ContactClusterId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class Prescriber
    {
        public int PrescriberId { get; set; }
        public int? StoreId { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class ClinicalStatus : IModifyTime
    {
        public int ClinicalStatusId { get; set; }
        public int? StoreId { get; set; }
        public int? ContactId { get; set; }
        public Contact? Contact { get; set; }
        public DateTime? ModifyTime { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class Prospect
    {
        public int ProspectsId { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class FidelityTransaction
    {
        public int TransactionId { get; set; }
        public DateTime? TransferTime { get; set; }
    }

    public class StoreVisitor : IModifyTime
    {
        public int StoreVisitorId { get; set; }
        /// <summary>
        /// Has a ModifyTime for IModifyTime but, unlike ClinicalStatus, no TransferTime.
        /// </summary>
        public DateTime? ModifyTime { get; set; }
    }
}
