/*
 * Holds a person's chat display data: name, avatar, title, user type, active and deletion marks,
 * and language.
 */
namespace Dravidor.Messaging.Abstractions;

public class MessagingPerson
{
    public int Id { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string? AvatarUrl { get; set; }
    public string? Title { get; set; }
    public string? UserType { get; set; }
    public bool IsActive { get; set; }
    public DateTime? DeletedAt { get; set; }
    public string? Language { get; set; }

    /// <summary>
    /// Trimming after the join drops the stray space when a part is empty, e.g. "Ada" + " " + ""
    /// gives "Ada".
    /// </summary>
    public string FullName => (FirstName + " " + LastName).Trim();
    /// <summary>Ad soyad: <see cref="FullName"/>.</summary>
    public string AdSoyad => FullName;
    /// <summary>Görev adı: <see cref="Title"/>.</summary>
    public string? RolAdi => Title;
}
