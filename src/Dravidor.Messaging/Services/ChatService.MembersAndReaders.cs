using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Contracts;
using Dravidor.Messaging.Domain;
using Dravidor.Results;
using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging.Services;

public partial class ChatService
{
    internal async Task<Result<List<object>>> GetChannelMembersAsync(int channelId)
    {
        var userId = _currentUser.UserId ?? 0;
        var hasAccess = await HasChannelAccessAsync(channelId, userId);
        if (!hasAccess) return Result<List<object>>.Fail("Bu kanala erişiminiz yok", 403);

        var members = await _db.ChatChannelMembers
            .Where(m => m.ChannelId == channelId)
            .Join(_db.MessagingPeople, m => m.UserId, u => u.Id, (m, u) => new
            {
                UserId = m.UserId,
                Role = m.Role,
                FullName = (u.FirstName + " " + u.LastName).Trim(),
                AvatarUrl = u.AvatarUrl,
                Title = u.Title,
                UserType = u.UserType,
                Language = u.Language
            })
            .OrderByDescending(x => x.Role == "owner")
            .ThenBy(x => x.FullName)
            .ToListAsync();

        return Result<List<object>>.Ok(members.Cast<object>().ToList());
    }

    internal async Task<Result<List<MessageReader>>> GetMessageReadersAsync(int messageId)
    {
        var userId = _currentUser.UserId ?? 0;

        var message = await _db.ChatMessages
            .Where(m => m.Id == messageId)
            .Select(m => new { m.ChannelId, m.SenderId, m.CreatedAt })
            .FirstOrDefaultAsync();
        if (message == null) return Result<List<MessageReader>>.Fail("Mesaj bulunamadı", 404);

        var hasAccess = await HasChannelAccessAsync(message.ChannelId, userId);
        if (!hasAccess) return Result<List<MessageReader>>.Fail("Bu kanala erişiminiz yok", 403);

        var readers = await _db.ChatChannelMembers
            .Where(cm => cm.ChannelId == message.ChannelId && cm.LastReadAt.HasValue && cm.LastReadAt >= message.CreatedAt && cm.UserId != message.SenderId)
            .Join(_db.MessagingPeople, cm => cm.UserId, u => u.Id, (cm, u) => new
            {
                cm.UserId,
                FullName = u.FirstName + " " + u.LastName,
                u.AvatarUrl,
                cm.LastReadAt
            })
            .ToListAsync();

        var result = readers.Select(r => new MessageReader
        {
            UserId = r.UserId,
            FullName = r.FullName ?? "",
            AvatarUrl = r.AvatarUrl,
            ReadAt = r.LastReadAt!.Value
        }).ToList();

        return Result<List<MessageReader>>.Ok(result);
    }
}
