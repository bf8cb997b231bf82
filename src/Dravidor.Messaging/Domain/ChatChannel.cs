using System.ComponentModel.DataAnnotations.Schema;
using Dravidor.Common.Data;

namespace Dravidor.Messaging.Domain;

/// <summary>Sohbet kanalı: grup, özel oda, kişiyle sohbet (dm) ya da genel kanal.</summary>
public class ChatChannel : IAuditedEntity, ISoftDeletable, ICompanyScoped
{
    public int Id { get; set; }
    public string? Name { get; set; } = "";
    public string Type { get; set; } = "group";
    public string? Description { get; set; }
    public bool IsPrivate { get; set; }
    public bool IsPublic { get; set; }
    public bool IsArchived { get; set; }
    public int? OwnerUserId { get; set; }
    public int? PinnedMessageId { get; set; }
    public DateTime? LastMessageAt { get; set; }
    public int? TeamId { get; set; }
    public int? RiskPanelId { get; set; }
    public int? InspectionPanelId { get; set; }
    public int? GlobalTenantId { get; set; }
    public int? OrgCompanyId { get; set; }
    public DateTime CreatedAt { get; set; }
    public int? CreatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public int? UpdatedBy { get; set; }
    public DateTime? DeletedAt { get; set; }

    [ForeignKey(nameof(ChatMessage.ChannelId))]
    public List<ChatMessage> Messages { get; set; } = new();

    [ForeignKey(nameof(ChatChannelMember.ChannelId))]
    public List<ChatChannelMember> Members { get; set; } = new();
}

/// <summary>Kanal üyeliği; Role "owner", "admin" ya da "member".</summary>
public class ChatChannelMember
{
    public int Id { get; set; }
    public int ChannelId { get; set; }
    public int UserId { get; set; }
    public string? Role { get; set; }
    public DateTime? LastReadAt { get; set; }
    public DateTime JoinedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Kanal türleri.</summary>
public static class ChatChannelType
{
    public const string General = "general";
}

/// <summary>Sabit kanal adları.</summary>
public static class ChatChannelNames
{
    public const string Company = "Genel Sohbet";

    /// <summary>Verilen türdeki kanalın kayıtlı adını verir: genel kanalda sabit ad, ötekilerde baştaki/sondaki boşluklar temizlenir.</summary>
    public static string Rename(string type, string name) => type == ChatChannelType.General ? Company : name.Trim();
}
