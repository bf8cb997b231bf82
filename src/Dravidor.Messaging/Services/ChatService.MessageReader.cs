namespace Dravidor.Messaging.Services;

public partial class ChatService
{
    /// <summary>
    /// Mesajı okuyan kişi. Nesne başlatıcıyla da kurulur; FullName ve Avatar, Name ve AvatarUrl'in diğer adlarıdır.
    /// </summary>
    public sealed partial record MessageReader
    {
        public MessageReader() : this(0, "", null, null) { }

        [System.Text.Json.Serialization.JsonIgnore]
        public string FullName { get => Name; init => Name = value; }

        [System.Text.Json.Serialization.JsonIgnore]
        public string? Avatar { get => AvatarUrl; init => AvatarUrl = value; }
    }
}
