/*
 * Holds the flat shapes in which customer records and their related rows travel. Each type names
 * its own key and refers to other records through ids. ContactDto is the exception, since it can
 * also embed its fidelity card.
 */
namespace Dtos
{
    // Customers and what the store records about them, as they travel between store and head
    // office.

    public class ContactDto
    {
        public int ContactId { get; set; }
        public int? CompanyId { get; set; }
        public bool BussinessPartner { get; set; }
        public bool? IsFinal { get; set; }
        public int? CustomerTypeId { get; set; }
        public int? FidelityCardId { get; set; }
        /// <summary>
        /// Both FidelityCardId and this nested card can be set, and nothing here makes their ids
        /// agree. Either may also be null on its own.
        /// </summary>
        public FidelityCardDto? FidelityCard { get; set; }
    }

    public class FidelityCardDto
    {
        public int FidelityCardId { get; set; }
    }

    public class AlternativeAddressDto
    {
        public int AlternativeAddressId { get; set; }
        /// <summary>
        /// Nullable, so an address may arrive without a contact to attach it to.
        /// </summary>
        public int? ContactId { get; set; }
    }

    public class ContactClusterDetailDto
    {
        public int ContactClusterDetailId { get; set; }
        public int ContactClusterId { get; set; }
        public DateTime? LastUpdateTime { get; set; }
    }

    public class PrescriberDto
    {
        public int PrescriberId { get; set; }
        public int? StoreId { get; set; }
    }

    public class ClinicalStatusDto
    {
        public int ClinicalStatusId { get; set; }
        public int? StoreId { get; set; }
        public int? ContactId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }

    public class ProspectDto
    {
        public int ProspectsId { get; set; }
    }

    public class FidelityTransactionDto
    {
        public int TransactionId { get; set; }
    }

    public class StoreVisitorDto
    {
        public int StoreVisitorId { get; set; }
        public DateTime? ModifyTime { get; set; }
    }
}
