namespace Dravidor.Common.Data;

/// <summary>Oluşturma/güncelleme zamanı ve kullanıcısı veri bağlamınca basılan kayıt.</summary>
public interface IAuditedEntity
{
    DateTime CreatedAt { get; set; }
    int? CreatedBy { get; set; }
    DateTime? UpdatedAt { get; set; }
    int? UpdatedBy { get; set; }
}

/// <summary>Silinince satırı kalan, DeletedAt ile gizlenen kayıt.</summary>
public interface ISoftDeletable
{
    DateTime? DeletedAt { get; set; }
}

/// <summary>Bir kuruma ait kayıt.</summary>
public interface ICompanyScoped
{
    int? OrgCompanyId { get; set; }
}
