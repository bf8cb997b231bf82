/*
 * Re-adds a user to one-member "dm" channels they are missing from, matched by the channel name
 * equalling their trimmed full name or by a message they sent, and saves all new memberships in
 * one call.
 */
using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Domain;
using Microsoft.EntityFrameworkCore;

namespace Dravidor.Messaging.Services;

public partial class ChatService
{
    public async Task<int> EnsureKisiSohbetiOlusturAsync(int userId, IMessagingDbContext db)
    {
        var kisi = await db.MessagingPeople
            .AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => (u.FirstName + " " + u.LastName).Trim())
            .FirstOrDefaultAsync();

        // An unknown user id returns 0 and writes nothing.
        if (kisi == null)
            return 0;

        var eksikOlanKanallar = await db.ChatChannels
            .Where(c => c.Type == "dm" &&
                        db.ChatChannelMembers.Count(m => m.ChannelId == c.Id) == 1 &&
                        !db.ChatChannelMembers.Any(m => m.ChannelId == c.Id && m.UserId == userId) &&
                        (c.Name == kisi ||
                         db.ChatMessages.Any(x => x.ChannelId == c.Id && x.SenderId == userId)))
            .Select(c => c.Id)
            .ToListAsync();

        foreach (var id in eksikOlanKanallar)
            db.ChatChannelMembers.Add(new ChatChannelMember { ChannelId = id, UserId = userId });

        // Saves only when at least one membership was queued, so the returned count equals the
        // rows added.
        if (eksikOlanKanallar.Count > 0)
            await db.SaveChangesAsync();

        return eksikOlanKanallar.Count;
    }
}
