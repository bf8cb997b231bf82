/*
 * Runs the chat side of a messaging module against a messaging data context. It lists and creates
 * channels, makes sure users belong to the shared general channel, and pages messages. It also
 * edits, soft-deletes, pins and reacts to messages and tracks read state. Several methods take the
 * user from the injected current-user abstraction, where a missing id becomes 0, and gate their
 * work through HasChannelAccessAsync. That check is true only when a member row exists. Member
 * rows are the shared state: they grant access, give member counts, and carry LastReadAt, which
 * MarkAsReadAsync sets and GetChannelsAsync and GetReadersAsync compare with message CreatedAt
 * values.
 */
using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Contracts;
using Dravidor.Messaging.Domain;
using Dravidor.Results;
using Dravidor.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Dravidor.Messaging.Services;

/// <summary>
/// Messaging modülünün sohbet servisi — kanal, üye, mesaj, tepki, okundu bilgisi ve sesli mesaj.
///
/// Bu servis, herhangi bir host projenin DbContext'i yerine <see cref="IMessagingDbContext"/>
/// üzerinden çalışır.
/// </summary>
public partial class ChatService
{
    /// <summary>
    /// Every query and write in this class goes through this context. Several methods call
    /// SaveChangesAsync more than once, so one operation can reach the store in separate steps.
    /// </summary>
    private readonly IMessagingDbContext _db;
    private readonly IMessagingCurrentUser _currentUser;
    private readonly IMessagingNotifier _notifications;
    /// <summary>
    /// Optional assistant. When it is null, SummarizeSystemMessageAsync skips the summary call and
    /// uses the member-change notice straight away.
    /// </summary>
    private readonly IMessagingAssistant? _assistant;
    private readonly ILogger<ChatService>? _log;
    /// <summary>
    /// Optional display-name provider. DisplayName returns the raw name when the provider is absent
    /// or its Display call returns null.
    /// </summary>
    private readonly IMessagingChannelNames? _channelNames;
    private readonly IMessagingAttachments? _attachments;

    /// <summary>Sesli mesaj üst sınırı (10 MB).</summary>
    public const long VoiceMaxBytes = 10 * 1024 * 1024;

    /// <summary>
    /// Only the first three dependencies are required. The rest default to null, and the
    /// constructor performs no null checks on any of them.
    /// </summary>
    public ChatService(
        IMessagingDbContext db,
        IMessagingCurrentUser currentUser,
        IMessagingNotifier notifications,
        IMessagingAssistant? assistant = null,
        ILogger<ChatService>? log = null,
        IMessagingAttachments? attachments = null,
        IMessagingChannelNames? channelNames = null)
    {
        _attachments = attachments;
        _channelNames = channelNames;
        _db = db;
        _currentUser = currentUser;
        _notifications = notifications;
        _assistant = assistant;
        _log = log;
    }

    /// <summary>Kanal adının görüntülenecek halini döndürür.</summary>
    /// <param name="name">Kanal adı.</param>
    private string DisplayName(string name) => _channelNames?.Display(name) ?? name;

    /// <summary>
    /// Kanalın kişi kaydı bulunan üyelerinin sayısı.
    /// </summary>
    /// <param name="channelId">Kanal kimliği.</param>
    private Task<int> GercekUyeSayisiAsync(int channelId) =>
        _db.ChatChannelMembers.CountAsync(m => m.ChannelId == channelId
            && _db.MessagingPeople.Any(u => u.Id == m.UserId));

    /// <summary>
    /// Kullanıcının kanala üye olup olmadığını döndürür.
    /// </summary>
    /// <param name="channelId">Kanal kimliği.</param>
    /// <param name="userId">Kullanıcı kimliği.</param>
    public Task<bool> HasChannelAccessAsync(int channelId, int userId)
    {
        // A missing current user reaches here as 0 through "?? 0". Any non-positive id is denied
        // without a database query.
        if (userId <= 0) return Task.FromResult(false);
        return _db.ChatChannelMembers.AnyAsync(m => m.ChannelId == channelId && m.UserId == userId);
    }

    /// <summary>
    /// Kullanıcının üye olduğu kanalları listeler.
    /// </summary>
    /// <param name="userId">Kullanıcı kimliği.</param>
    /// <param name="archived">Arşivlenmiş kanallar mı listelensin.</param>
    public async Task<Result<List<ChatChannelDto>>> GetChannelsAsync(int userId, bool archived = false)
    {
        // Yetkisiz kullanıcı → boş liste (401 LoadError spam'ini önler)
        if (userId <= 0) return Result<List<ChatChannelDto>>.Ok([]);

        // This is a composable query and is not run here. It intersects the user's channel ids
        // with the ids of channels whose archive flag equals archived, so archived=false leaves
        // out archived channels. It is then used as a Contains filter inside the main query.
        var memberChannelIds = _db.ChatChannelMembers
            .Where(m => m.UserId == userId)
            .Select(m => m.ChannelId)
            .Intersect(
                from ch in _db.ChatChannels
                where ch.IsArchived == archived
                select ch.Id);

        // Channels of type "general" get sort key 0 and all others get 1, so the general channel
        // comes first and the rest are sorted by name. The nested counts and lookups in the
        // projection are composed into this single query. MemberCount and Members only include
        // member rows that have a matching person, which is the same rule as GercekUyeSayisiAsync.
        var query = from ch in _db.ChatChannels
                    where memberChannelIds.Contains(ch.Id)
                    orderby ch.Type == "general" ? 0 : 1, ch.Name
                    select new ChatChannelDto
                    {
                        // In this projection, LastMessage is the newest non-deleted message. When
                        // its Content is null, a label chosen by message type is used instead,
                        // with the file name for files. UnreadCount counts non-deleted messages
                        // from other senders. All of them count when the user's LastReadAt is
                        // null; otherwise only those created after it count. Example: with
                        // LastReadAt at 10:00 and messages from others at 09:59 and 10:05, the
                        // count is 1. DisplayName is left null here.
                        Id = ch.Id,
                        Name = ch.Name,
                        Type = ch.Type,
                        Description = ch.Description,
                        IsPrivate = ch.IsPrivate,
                        IsArchived = ch.IsArchived,
                        MemberCount = _db.ChatChannelMembers
                            .Count(m => m.ChannelId == ch.Id
                                && _db.MessagingPeople.Any(u => u.Id == m.UserId)),
                        OwnerUserId = ch.OwnerUserId,
                        Members = _db.ChatChannelMembers
                            .Where(m => m.ChannelId == ch.Id
                                && _db.MessagingPeople.Any(u => u.Id == m.UserId))
                            .Select(m => new ChatChannelMemberInfo(
                                m.UserId,
                                _db.MessagingPeople.Where(u => u.Id == m.UserId).Select(u => u.AdSoyad).FirstOrDefault(),
                                m.Role))
                            .ToList(),
                        CreatedAt = ch.CreatedAt,
                        PinnedMessageId = ch.PinnedMessageId,
                        DisplayName = null,
                        LastMessage = _db.ChatMessages
                            .Where(m => m.ChannelId == ch.Id && m.DeletedAt == null)
                            .OrderByDescending(m => m.CreatedAt)
                            .Select(m => new ChatChannelLastMessage
                            {
                                Id = m.Id,
                                Content = m.Content ?? (m.MessageType == "voice"
                                    ? "Sesli mesaj"
                                    : m.MessageType == "image" ? "Fotoğraf"
                                    : m.MessageType == "file" ? "Dosya: " + m.FileName
                                    : ""),
                                MessageType = m.MessageType,
                                SenderName = _db.MessagingPeople
                                    .Where(u => u.Id == m.SenderId)
                                    .Select(u => u.AdSoyad)
                                    .FirstOrDefault() ?? "",
                                CreatedAt = m.CreatedAt
                            }).FirstOrDefault(),
                        UnreadCount = _db.ChatMessages
                            .Count(m => m.ChannelId == ch.Id && m.DeletedAt == null &&
                                        m.SenderId != userId &&
                                        (_db.ChatChannelMembers.Where(cm =>
                                            cm.ChannelId == ch.Id && cm.UserId == userId)
                                            .Select(cm => cm.LastReadAt).FirstOrDefault() == null ||
                                         m.CreatedAt > _db.ChatChannelMembers
                                            .Where(cm => cm.ChannelId == ch.Id && cm.UserId == userId)
                                            .Select(cm => cm.LastReadAt).FirstOrDefault()))
                    };

        // ToList runs the whole composed query synchronously at this point, inside the async
        // method.
        return Result<List<ChatChannelDto>>.Ok(query.ToList());
    }

    /// <summary>
    /// Tek satırlık bir ön izleme metni üretir — son mesaj listesi/sohbet listesi gösterimi için.
    /// </summary>
    /// <param name="messageType">Mesaj tipi.</param>
    /// <param name="content">İçerik.</param>
    public static string PreviewText(string messageType, string? content)
        => messageType switch
        {
            "image" => "Fotoğraf",
            "voice" => "Sesli mesaj",
            "file" => string.IsNullOrWhiteSpace(content) ? "Dosya" : "Dosya: " + content,
            _ => content!
        };

    /// <summary>
    /// Sistem mesajını görüntülenebilir kısa metne çevirir.
    /// Gerekirse AI bu işi yapar, AI kapalı/başarısızsa güvenli fallback kullanılır.
    /// </summary>
    /// <param name="msg">Mesaj.</param>
    private async Task<string> SummarizeSystemMessageAsync(ChatMessage msg)
    {
        // Non-system messages pass through unchanged, with null content becoming an empty string.
        if (msg.MessageType != ChatMessageType.System) return msg.Content ?? "";
        // With no assistant configured, the member-change notice is the only source of text.
        if (_assistant is null) return await CreateMemberChangeNoticeAsync(msg);

        // Only the raw system content is sent for summarising, together with an empty set of
        // preview lines.
        var result = await _assistant.SummarizeChatAsync(msg.Content, Array.Empty<ChatPreviewLine>());
        if (result.Success && !string.IsNullOrWhiteSpace(result.Data))
        {
            // A trimmed summary of 120 characters or fewer is returned as is. A longer one is cut
            // to its first 117 characters, trailing whitespace is trimmed, and an ellipsis is
            // appended. For example, a 150-character summary becomes at most 118 characters.
            var summary = result.Data.Trim();
            return summary.Length <= 120 ? summary : summary[..117].TrimEnd() + "…";
        }

        // A failed call or a blank result falls back to the same notice used when there is no
        // assistant.
        return await CreateMemberChangeNoticeAsync(msg);
    }

    /// <summary>
    /// Yeni kanal oluşturur; aynı iki kişi arasında DM varsa onu döndürür.
    /// </summary>
    /// <param name="request">İstek nesnesi.</param>
    public async Task<Result<ChatChannelDto>> CreateChannelAsync(CreateChatChannelRequest request)
    {
        // A missing user becomes 0. That value is then used both for the DM lookup and as
        // OwnerUserId.
        var userId = _currentUser.UserId ?? 0;

        // Grup/özel odalar şubeler arası benzersiz olmalı.
        if (request.Type != "dm")
        {
            // Only non-DM channels are checked for name uniqueness, using the trimmed name. An
            // empty or null name skips the check, and a taken name returns 409 before anything is
            // written.
            var ad = (request.Name ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(ad) && await ChannelNames.IsTakenAsync(_db, ad))
                return Result<ChatChannelDto>.Fail(
                    $"'{ad}' adında bir kanal zaten var. Farklı bir ad seçin.", 409);
        }

        // DM dedup: aynı iki kullanıcı arasında mevcut DM varsa onu döndür
        if (request.Type == "dm" && request.MemberIds.Count == 1)
        {
            // Reuse only applies when exactly one other member is given. The channel ids of both
            // users are intersected and joined to channels of type "dm", and the first match is
            // taken.
            var otherUserId = request.MemberIds[0];
            var existingDm = await _db.ChatChannelMembers
                .Where(m => m.UserId == userId)
                .Select(m => m.ChannelId)
                .Intersect(_db.ChatChannelMembers
                    .Where(m => m.UserId == otherUserId)
                    .Select(m => m.ChannelId))
                .Join(_db.ChatChannels.Where(c => c.Type == "dm"), id => id, c => c.Id, (id, c) => c)
                .FirstOrDefaultAsync();

            if (existingDm is not null)
            {
                // An existing DM is returned with its count of members that have a person row. No
                // rows are written, and the DTO only fills id, name, type, count and creation
                // time.
                var cnt = await GercekUyeSayisiAsync(existingDm.Id);
                return Result<ChatChannelDto>.Ok(new ChatChannelDto
                {
                    Id = existingDm.Id,
                    Name = existingDm.Name,
                    Type = existingDm.Type,
                    MemberCount = cnt,
                    CreatedAt = existingDm.CreatedAt
                });
            }
        }

        // DM names are stored as given. Other channel names are trimmed, and a null name becomes
        // an empty string.
        var channel = new ChatChannel
        {
            Name = request.Type == "dm" ? request.Name : (request.Name ?? string.Empty).Trim(),
            Type = request.Type,
            Description = request.Description,
            OwnerUserId = userId,
            IsPrivate = request.IsPrivate
        };

        _db.ChatChannels.Add(channel);
        // The first save makes sure channel.Id is set before the member rows below refer to it.
        await _db.SaveChangesAsync();

        // Yaratıcıyı admin olarak ekle
        _db.ChatChannelMembers.Add(new ChatChannelMember
        {
            ChannelId = channel.Id,
            UserId = userId,
            Role = "admin"
        });

        // The creator is skipped here because they were already added as admin above. Every other
        // listed id is added with the "member" role.
        foreach (var memberId in request.MemberIds.Where(id => id != userId))
        {
            _db.ChatChannelMembers.Add(new ChatChannelMember
            {
                ChannelId = channel.Id,
                UserId = memberId,
                Role = "member"
            });
        }

        // The creator row and all member rows are written together in this second save.
        await _db.SaveChangesAsync();

        // This counts every member row of the new channel. Unlike GercekUyeSayisiAsync, it does
        // not require a matching person.
        var actualCount = await _db.ChatChannelMembers.CountAsync(m => m.ChannelId == channel.Id);

        // Only this result passes the name through DisplayName. The existing-DM result above
        // returns the stored name.
        return Result<ChatChannelDto>.Ok(new ChatChannelDto
        {
            Id = channel.Id,
            Name = DisplayName(channel.Name),
            Type = channel.Type,
            Description = channel.Description,
            IsPrivate = channel.IsPrivate,
            MemberCount = actualCount,
            CreatedAt = channel.CreatedAt
        });
    }

    /// <summary>
    /// Kullanıcıyı genel sohbet kanalına üye yapar ve kanal kimliğini döndürür.
    /// </summary>
    /// <param name="userId">Kullanıcı kimliği.</param>
    public Task<int> EnsureCompanyChannelMembershipAsync(int userId)
        => EnsureCompanyChannelAsync(_db, userId);

    /// <summary>
    /// Static context seviyesinde çalışan varyant — giriş akışı CurrentUser'ı doldurmadan
    /// önce ziyaretçiyi genel sohbete üye ederken de kullanılır.
    /// </summary>
    /// <param name="_db">Db.</param>
    /// <param name="userId">Kullanıcı kimliği.</param>
    public static async Task<int> EnsureCompanyChannelAsync(IMessagingDbContext _db, int userId)
    {
        // Genel sohbet tek ve paylaşılan; yalnız kanal tablosundaki üyeliği oluştur.
        var company = await _db.ChatChannels.FirstOrDefaultAsync(c => c.Type == ChatChannelType.General);

        // The general channel is created on first use. After that, the first channel of the
        // general type is reused.
        if (company is null)
        {
            company = new ChatChannel
            {
                Name = ChatChannelNames.Rename(ChatChannelType.General, ChatChannelNames.Company),
                Type = ChatChannelType.General,
                Description = "Genel sohbet (botlu)",
                IsPrivate = false
            };
            _db.ChatChannels.Add(company);
            await _db.SaveChangesAsync();
        }

        // Membership is added only when it is missing, so repeated calls add no duplicate row and
        // return the same channel id.
        var exists = await _db.ChatChannelMembers
            .AnyAsync(m => m.ChannelId == company.Id && m.UserId == userId);

        if (!exists)
        {
            _db.ChatChannelMembers.Add(new ChatChannelMember
            {
                ChannelId = company.Id,
                UserId = userId,
                Role = "member"
            });
            await _db.SaveChangesAsync();
        }

        // The id is returned in every path, whether the channel and membership were found or
        // created.
        return company.Id;
    }

    /// <summary>
    /// Kanal üyelerini listeler.
    /// </summary>
    /// <param name="channelId">Kanal kimliği.</param>
    public async Task<Result<List<object>>> GetMembersAsync(int channelId)
    {
        // The access check runs against the current user before any member data is read.
        if (!await HasChannelAccessAsync(channelId, _currentUser.UserId ?? 0))
            return Result<List<object>>.Fail("Bu kanala erişiminiz yok", 403);
        // The inner join drops member rows with no matching person. The anonymous rows are
        // returned as plain objects.
        var query = from m in _db.ChatChannelMembers
                    where m.ChannelId == channelId
                    join person in _db.MessagingPeople on m.UserId equals person.Id
                    select new
                    {
                        m.Id,
                        m.UserId,
                        person.AdSoyad,
                        person.RolAdi,
                        m.Role,
                        m.JoinedAt
                    };

        return Result<List<object>>.Ok(query.ToList<object>());
    }

    /// <summary>
    /// Cursor-based pagination: before belirtilmezse son mesajlar gelir; limit kadar eski mesaj döner.
    /// Dönüş sırası eskiden → yeniye (UI için uygun).
    /// </summary>
    /// <param name="channelId">Kanal kimliği.</param>
    /// <param name="before">Before.</param>
    /// <param name="limit">Limit.</param>
    public async Task<Result<List<ChatMessageDto>>> GetMessagesAsync(int channelId, DateTime? before, int limit = 50)
    {
        // The limit is clamped: zero or below becomes 50, and anything above 500 becomes 500. For
        // example, 1000 becomes 500.
        if (limit <= 0) limit = 50;
        if (limit > 500) limit = 500; // Üst sınır
        var userId = _currentUser.UserId ?? 0;
        var hasAccess = await HasChannelAccessAsync(channelId, userId);
        if (!hasAccess) return Result<List<ChatMessageDto>>.Fail("Bu kanala erişiminiz yok", 403);

        // Soft-deleted messages, those with DeletedAt set, never appear in pages.
        var query = _db.ChatMessages.AsQueryable()
            .Where(m => m.ChannelId == channelId && m.DeletedAt == null);

        // The cursor is exclusive: only messages created strictly before it are returned. Passing
        // the CreatedAt of the oldest loaded message fetches the next older page.
        if (before is not null)
        {
            query = query.Where(m => m.CreatedAt < before.Value);
        }

        // The newest messages are taken first, then re-sorted oldest to newest. Example: with 120
        // messages and limit 50, this returns messages 71 to 120 in ascending order.
        var paged = query
            .OrderByDescending(m => m.CreatedAt)
            .Take(limit)
            .OrderBy(m => m.CreatedAt); // Tekrar eskiden-yeniye

        // The left join keeps messages with no matching person, and they get a fixed fallback
        // sender name. Rows are materialised before the loop because the loop awaits per row.
        var rows = (from m in paged
                    join person in _db.MessagingPeople on m.SenderId equals person.Id into prof
                    from person in prof.DefaultIfEmpty()
                    select new
                    {
                        Message = m,
                        SenderName = person != null ? person.AdSoyad : "IxviTra",
                        SenderPosition = person.RolAdi,
                        SenderAvatarUrl = person.AvatarUrl
                    })
                    .AsEnumerable()
                    .ToList();

        // The list is presized to the row count.
        var dtos = new List<ChatMessageDto>(rows.Count);
        foreach (var r in rows)
        {
            // Each system message is summarised one at a time, which may call the assistant once
            // per row. Each reply runs its own preview query. Reactions are parsed from the stored
            // JSON.
            dtos.Add(new ChatMessageDto
            {
                Id = r.Message.Id,
                ChannelId = r.Message.ChannelId,
                SenderId = r.Message.SenderId,
                SenderName = r.SenderName,
                SenderPosition = r.SenderPosition ?? "",
                MessageType = r.Message.MessageType,
                Content = r.Message.MessageType == ChatMessageType.System
                    ? await SummarizeSystemMessageAsync(r.Message)
                    : r.Message.Content,
                FileName = r.Message.FileName,
                FileUrl = r.Message.FileUrl,
                IsPinned = r.Message.IsPinned,
                ReplyToId = r.Message.ReplyToId,
                ReplyPreview = r.Message.ReplyToId == null ? null
                    : _db.ChatMessages
                        .Where(p => p.Id == r.Message.ReplyToId)
                        .Select(p => new ChatMessageReplyPreview
                        {
                            Id = p.Id,
                            MessageType = p.MessageType,
                            Content = p.Content,
                            FileName = p.FileName,
                            SenderName = _db.MessagingPeople
                                .Where(u => u.Id == p.SenderId)
                                .Select(u => u.AdSoyad)
                                .FirstOrDefault() ?? ""
                        }).FirstOrDefault(),
                Edited = r.Message.IsEdited,
                Reactions = ParseReactions(r.Message),
                CreatedAt = r.Message.CreatedAt
            });
        }
        return Result<List<ChatMessageDto>>.Ok(dtos);
    }

    /// <summary>
    /// Anılanlara bildirim: mesajda anılan ve odaya üye olan kişilere bildirim gönderir.
    /// Gönderen kendisi ve odaya üye olmayanlar atlanır.
    /// </summary>
    /// <param name="channelId">Kanal kimliği.</param>
    /// <param name="msg">Mesaj.</param>
    /// <param name="anilanlar">Anılan kullanıcıların kimlikleri.</param>
    /// <param name="gonderenAdi">Gönderen adı.</param>
    private async Task AnilanlaraBildirAsync(int channelId, ChatMessage msg, List<int>? anilanlar, string gonderenAdi)
    {
        // A null or empty mention list sends nothing.
        if (anilanlar == null || anilanlar.Count == 0) return;

        // Kendine bildirim gitmez
        var hedefler = anilanlar.Distinct().Where(id => id != msg.SenderId).ToList();
        // After duplicates and the sender's own id are removed, nothing may remain to notify.
        if (hedefler.Count == 0) return;

        // Mentioned users who are not members of this channel are filtered out here.
        var uyeler = await _db.ChatChannelMembers
            .Where(m => m.ChannelId == channelId && hedefler.Contains(m.UserId))
            .Select(m => m.UserId)
            .ToListAsync();
        if (uyeler.Count == 0) return;

        // The stored channel name is used here, not DisplayName, and a missing channel gives an
        // empty name in the title.
        var kanalAdi = await _db.ChatChannels.Where(c => c.Id == channelId)
            .Select(c => c.Name).FirstOrDefaultAsync();
        // The preview text comes from the content, or the file name if there is no content.
        // Anything over 120 characters is cut and gets an ellipsis, so 200 characters become 121.
        var ozet = (msg.Content ?? msg.FileName ?? "").Trim();
        if (ozet.Length > 120) ozet = ozet[..120] + "…";

        // One "chat_mention" notification is sent per remaining member, awaited in sequence,
        // pointing at the channel and naming the sender.
        foreach (var u in uyeler)
            await _notifications.NotifyAsync(u, "chat_mention",
                $"{gonderenAdi} sizi {kanalAdi ?? ""} sohbetinde andı",
                ozet, "chat_channel", channelId, msg.SenderId);
    }

    /// <summary>
    /// Mevcut mesajı düzenle — yalnız sahibi yapabilir, eski içerik korunmaz.
    /// </summary>
    /// <param name="messageId">Mesaj kimliği.</param>
    /// <param name="newContent">Yeni içerik.</param>
    public async Task<Result<ChatMessageDto>> EditMessageAsync(int messageId, string newContent)
    {
        var userId = _currentUser.UserId ?? 0;
        // Filtering on SenderId means someone else's message gives the same 404 as a missing
        // message.
        var msg = await _db.ChatMessages.FirstOrDefaultAsync(m => m.Id == messageId && m.SenderId == userId);
        if (msg is null)
            return Result<ChatMessageDto>.Fail("Mesaj bulunamadı", 404);

        // The previous content is overwritten. Only the IsEdited flag records that a change
        // happened.
        msg.Content = newContent;
        msg.IsEdited = true;
        await _db.SaveChangesAsync();

        // The sender's profile is read after saving. If it is missing, SenderName is null and
        // SenderPosition is empty.
        var senderProfile = await _db.MessagingPeople.Where(p => p.Id == userId)
            .Select(p => new { p.AdSoyad, p.RolAdi }).FirstOrDefaultAsync();

        // The returned DTO is reduced: it has no file URL, reply preview or reactions.
        return Result<ChatMessageDto>.Ok(new ChatMessageDto
        {
            Id = msg.Id,
            ChannelId = msg.ChannelId,
            SenderId = msg.SenderId,
            SenderName = senderProfile?.AdSoyad,
            SenderPosition = senderProfile?.RolAdi ?? "",
            MessageType = msg.MessageType,
            Content = msg.Content,
            FileName = msg.FileName,
            IsPinned = msg.IsPinned,
            Edited = msg.IsEdited,
            CreatedAt = msg.CreatedAt
        });
    }

    /// <summary>
    /// Mesajı siler (yalnız sahibi); mesajın kanal kimliğini döndürür.
    /// </summary>
    /// <param name="messageId">Mesaj kimliği.</param>
    public async Task<Result<int>> DeleteMessageAsync(int messageId)
    {
        var userId = _currentUser.UserId ?? 0;
        // Only the sender can delete, and any other case returns 404.
        var msg = await _db.ChatMessages.FirstOrDefaultAsync(m => m.Id == messageId && m.SenderId == userId);
        if (msg is null)
            return Result<int>.Fail("Mesaj bulunamadı", 404);

        // This is a soft delete: the row stays, and listing queries hide it by checking DeletedAt.
        msg.DeletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        // The channel id is returned so callers know which channel changed.
        return Result<int>.Ok(msg.ChannelId);
    }

    /// <summary>
    /// Mesajın sabitleme durumunu değiştirir.
    /// </summary>
    /// <param name="messageId">Mesaj kimliği.</param>
    public async Task<Result<bool>> PinMessageAsync(int messageId)
    {
        var msg = await _db.ChatMessages.FirstOrDefaultAsync(m => m.Id == messageId);
        // A missing message and a caller who is not a member both return the same 404.
        if (msg is null || !await HasChannelAccessAsync(msg.ChannelId, _currentUser.UserId ?? 0))
            return Result<bool>.Fail("Mesaj bulunamadı", 404);

        // Each call flips the pin state.
        msg.IsPinned = !msg.IsPinned;
        await _db.SaveChangesAsync();

        // Pinning points the channel's PinnedMessageId at this message, replacing whatever it
        // pointed to before.
        if (msg.IsPinned)
        {
            var channel = await _db.ChatChannels.FirstOrDefaultAsync(c => c.Id == msg.ChannelId);
            if (channel is not null)
            {
                channel.PinnedMessageId = msg.Id;
                await _db.SaveChangesAsync();
            }
        }
        else if (await _db.ChatChannels.FirstOrDefaultAsync(c => c.Id == msg.ChannelId && c.PinnedMessageId == msg.Id) is { } channel)
        {
            // Unpinning clears the channel's pointer only when it points at this message, so
            // another pinned message stays recorded.
            channel.PinnedMessageId = null;
            await _db.SaveChangesAsync();
        }

        return Result<bool>.Ok(msg.IsPinned);
    }

    /// <summary>
    /// Mesaja verilen emoji tepkisini ekler ya da kaldırır.
    /// </summary>
    /// <param name="messageId">Mesaj kimliği.</param>
    /// <param name="emoji">Emoji.</param>
    /// <param name="userId">Kullanıcı kimliği.</param>
    public async Task<Result<bool>> ReactToMessageAsync(int messageId, string emoji, int userId)
    {
        var msg = await _db.ChatMessages.FirstOrDefaultAsync(m => m.Id == messageId);
        // Access is checked for the userId passed in, not for the current user.
        if (msg is null || !await HasChannelAccessAsync(msg.ChannelId, userId))
            return Result<bool>.Fail("Mesaj bulunamadı", 404);

        // Reactions are stored as JSON mapping each emoji to a list of user ids. Empty storage, or
        // a null deserialisation result, starts a new map.
        var reactions = string.IsNullOrEmpty(msg.Reactions)
            ? new Dictionary<string, List<int>>()
            : JsonSerializer.Deserialize<Dictionary<string, List<int>>>(msg.Reactions) ?? new Dictionary<string, List<int>>();

        if (!reactions.ContainsKey(emoji))
            reactions[emoji] = new List<int>();

        // The reaction toggles. Example: a key holding [3] and user 3 gives an empty list, the key
        // is removed below, and the stored JSON becomes "{}".
        if (reactions[emoji].Contains(userId))
            reactions[emoji].Remove(userId);
        else
            reactions[emoji].Add(userId);

        if (reactions[emoji].Count == 0)
            reactions.Remove(emoji);

        // The whole map is serialised back and replaces the stored string.
        msg.Reactions = JsonSerializer.Serialize(reactions);
        await _db.SaveChangesAsync();

        return Result<bool>.Ok(true);
    }

    /// <summary>
    /// Okuyan kişi listesi: kanal üyelerinin mesajı okuma durumu.
    /// Mesajı görmeyenler de listelenir (okumamış).
    /// </summary>
    /// <param name="messageId">Mesaj kimliği.</param>
    public async Task<Result<List<MessageReader>>> GetReadersAsync(int messageId)
    {
        var msg = await _db.ChatMessages.FirstOrDefaultAsync(m => m.Id == messageId);
        if (msg is null) return Result<List<MessageReader>>.Fail("Mesaj bulunamadı", 404);
        // Non-members get the same 404 as a missing message.
        if (!await HasChannelAccessAsync(msg.ChannelId, _currentUser.UserId ?? 0))
            return Result<List<MessageReader>>.Fail("Mesaj bulunamadı", 404);

        var readers = new List<MessageReader>();
        // All member rows are loaded first, and then one person lookup runs per member.
        var members = await _db.ChatChannelMembers
            .Where(cm => cm.ChannelId == msg.ChannelId)
            .ToListAsync();

        foreach (var m in members)
        {
            var person = await _db.MessagingPeople.Where(p => p.Id == m.UserId)
                .Select(p => new { p.AdSoyad, p.AvatarUrl }).FirstOrDefaultAsync();
            // Members without a person row are left out of the list.
            if (person is null) continue;
            // A member counts as having read the message only if their LastReadAt is at or after
            // its CreatedAt. Example: read at 10:00 and a message at 10:05 gives null, meaning
            // unread.
            readers.Add(new MessageReader(
                m.UserId,
                person.AdSoyad,
                person.AvatarUrl,
                m.LastReadAt != null && m.LastReadAt >= msg.CreatedAt ? m.LastReadAt : null));
        }

        // Okumuş olanlar önce, en son okuyan baş
        readers = readers.OrderByDescending(r => r.ReadAt ?? DateTime.MinValue).ToList();

        // Members who have not read the message sort as DateTime.MinValue and therefore come last.
        return Result<List<MessageReader>>.Ok(readers);
    }

    /// <summary>
    /// Kullanıcının kanaldaki okuma zamanını şimdiye çeker.
    /// </summary>
    /// <param name="channelId">Kanal kimliği.</param>
    /// <param name="userId">Kullanıcı kimliği.</param>
    public async Task<Result<bool>> MarkAsReadAsync(int channelId, int userId)
    {
        // Only an existing member row can be updated, and a missing one gives 404.
        var member = await _db.ChatChannelMembers
            .FirstOrDefaultAsync(m => m.ChannelId == channelId && m.UserId == userId);

        if (member is null)
            return Result<bool>.Fail("Üyelik bulunamadı", 404);

        // A UTC timestamp is stored. GetChannelsAsync and GetReadersAsync compare it with message
        // CreatedAt values.
        member.LastReadAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        return Result<bool>.Ok(true);
    }
}
