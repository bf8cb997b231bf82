/*
 * Builds read receipts for one message and removes a user from every direct-message channel.
 * Receipts require channel access and derive read state from each member's last read time. Leaving
 * DMs deletes the matching membership rows in one save.
 */
using System.Text.Json;
using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Domain;
using Dravidor.Results;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging.Services;

public partial class ChatService
{
    public async Task<Result<List<MessageReader>>> GetMessageReceiptsAsync(int messageId)
    {
        // A missing user id becomes 0, which is then passed to the channel access check.
        var userId = _currentUser.UserId ?? 0;

        var msg = await _db.ChatMessages.AsNoTracking()
            .Where(m => m.Id == messageId)
            .Select(m => new { m.ChannelId, m.SenderId, m.CreatedAt })
            .FirstOrDefaultAsync();

        // A missing message and denied access both return the same 404, so callers cannot tell
        // them apart.
        if (msg == null || !await HasChannelAccessAsync(msg.ChannelId, userId))
            return Result<List<MessageReader>>.Fail("Mesaj bulunamadı", 404);

        // Channel üyelerini çek
        var members = await _db.ChatChannelMembers
            .Where(cm => cm.ChannelId == msg.ChannelId && cm.UserId != msg.SenderId)
            .Join(_db.MessagingPeople,
                cm => cm.UserId,
                u => u.Id,
                (cm, u) => new { cm.UserId, u.FullName, u.AvatarUrl, cm.LastReadAt })
            .ToListAsync();

        // For a message sent at 10:00, a member who last read at 10:05 counts as read, while one
        // who last read at 09:58 gets a null ReadAt.
        var readers = members.Select(m => new MessageReader
        {
            UserId = m.UserId,
            Name = m.FullName,
            Avatar = m.AvatarUrl,
            ReadAt = (m.LastReadAt != null && m.LastReadAt.Value >= msg.CreatedAt)
                ? m.LastReadAt
                : null,
        })
        .OrderBy(r => r.ReadAt == null)   // okuyanlar üstte
        .ThenBy(r => r.ReadAt)
        .ThenBy(r => r.Name)
        .ToList();

        return Result<List<MessageReader>>.Ok(readers);
    }

    /// <summary>
    /// Only membership rows in channels of type "dm" are removed, and the channels themselves
    /// remain.
    /// </summary>
    public static async Task<int> LeaveDmsAsync(IMessagingDbContext db, int userId)
    {
        // DM kanal üyeliklerini bul
        var dmChannels = await db.ChatChannelMembers
            .Where(m => m.UserId == userId && db.ChatChannels.Any(c => c.Id == m.ChannelId && c.Type == "dm"))
            .ToListAsync();

        // With no matches, it returns before any save call.
        if (dmChannels.Count == 0) return 0;

        db.ChatChannelMembers.RemoveRange(dmChannels);
        await db.SaveChangesAsync();
        return dmChannels.Count;
    }
}
