// Stand-in for the AlvoVex back-end's data and state: users, books and release info read from data.json, and the CSRF tokens, reader sessions, device infos, offline sessions and reader objects it keeps in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlvoVexServer
{
    public class UserData
    {
        public string Id { get; set; }
        public long PlatformUserId { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool IsAlvovexEmployee { get; set; }
        /// <summary>
        /// The code a two-factor user must give; null for a user without two-factor sign-in.
        /// </summary>
        public string OneTimePassword { get; set; }
    }

    public class BookFile
    {
        public string ContentType { get; set; }
        public string Text { get; set; }
        public string Base64 { get; set; }

        public byte[] GetBytes() => Base64 != null ? Convert.FromBase64String(Base64) : Encoding.UTF8.GetBytes(Text ?? string.Empty);
    }

    public class BookData
    {
        public string AssetId { get; set; }
        public long ProductId { get; set; }
        public string ProductDetailsId { get; set; }
        public long OwnedBookId { get; set; }
        public long EpubId { get; set; }
        public long? OrgId { get; set; }
        public List<string> Holders { get; set; } = new List<string>();
        public DateTimeOffset? ExpirationDate { get; set; }
        /// <summary>
        /// A trial asset: once its expiration date has passed, content is refused as
        /// "trial_expired" instead of "subscription_expired".
        /// </summary>
        public bool Trial { get; set; }
        public int DeviceLimit { get; set; } = 2;
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
        public string Language { get; set; }
        public string BookType { get; set; }
        public string Isbn13 { get; set; }
        public string Isbn10 { get; set; }
        public JsonElement Drm { get; set; }
        /// <summary>
        /// By path: "index.html" is the reader page, "*.xhtml" are spine items, the rest are
        /// subresources (style sheets, images).
        /// </summary>
        public Dictionary<string, BookFile> Files { get; set; } = new Dictionary<string, BookFile>();

        public bool IsDownloadable => Drm.ValueKind == JsonValueKind.Object && Drm.TryGetProperty("offline_percent", out var percent)
            && percent.ValueKind == JsonValueKind.Number && percent.GetDouble() >= 1;

        /// <summary>
        /// Null while the asset may be read, else the JSON:API error detail of its lapse.
        /// </summary>
        public string LapseDetail(DateTimeOffset now) =>
            ExpirationDate.HasValue && ExpirationDate.Value < now ? (Trial ? "trial_expired" : "subscription_expired") : null;
    }

    public class ServerData
    {
        public List<UserData> Users { get; set; } = new List<UserData>();
        public List<BookData> Books { get; set; } = new List<BookData>();
        public JsonElement Releases { get; set; }
    }

    public class ReaderSession
    {
        public string Id { get; set; }
        public string CsrfToken { get; set; }
        public UserData User { get; set; }
        public BookData Book { get; set; }
        public DateTimeOffset Expires { get; set; }
    }

    public class DeviceInfo
    {
        public string Id { get; set; }
        public UserData User { get; set; }
        public string Uuid { get; set; }
        public string Description { get; set; }
        public int NthOfKind { get; set; }
        public DateTimeOffset Created { get; set; }
    }

    public class OfflineSession
    {
        public long Id { get; set; }
        public UserData User { get; set; }
        public BookData Book { get; set; }
        public DeviceInfo Device { get; set; }
        public bool Active { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        /// <summary>
        /// The offline URLs are ready from the second poll on, as a server preparing them would be.
        /// </summary>
        public int Polls { get; set; }
    }

    public class ReaderObject
    {
        public long Id { get; set; }
        public UserData User { get; set; }
        public string Kind { get; set; }
        public long EpubId { get; set; }
        public JsonObject Data { get; set; }
    }

    /// <summary>
    /// Everything the server knows. One lock guards the in-memory state; the loaded data is not
    /// changed after loading.
    /// </summary>
    public class Store
    {
        private readonly object _sync = new object();
        private readonly HashSet<string> _csrfTokens = new HashSet<string>();
        private readonly Dictionary<string, ReaderSession> _sessions = new Dictionary<string, ReaderSession>();
        private readonly List<DeviceInfo> _deviceInfos = new List<DeviceInfo>();
        private readonly List<OfflineSession> _offlineSessions = new List<OfflineSession>();
        private readonly List<ReaderObject> _objects = new List<ReaderObject>();
        private long _nextId = 1;

        public ServerData Data { get; }

        public Store(ServerData data)
        {
            Data = data;
        }

        /// <summary>
        /// The store last loaded in this process: a test hook to change its data (the release info).
        /// </summary>
        public static Store Current { get; private set; }

        public static Store Load(string path)
        {
            var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
            return Current = new Store(JsonSerializer.Deserialize<ServerData>(File.ReadAllText(path), options));
        }

        public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        public UserData FindUser(string email) =>
            Data.Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        public UserData FindUserById(string id) => Data.Users.FirstOrDefault(u => u.Id == id);

        public List<BookData> BooksOf(UserData user) =>
            Data.Books.Where(b => b.Holders.Contains(user.Email, StringComparer.OrdinalIgnoreCase)).ToList();

        public BookData HeldBook(UserData user, long ownedBookId) => BooksOf(user).FirstOrDefault(b => b.OwnedBookId == ownedBookId);

        public BookData HeldBookByEpub(UserData user, long epubId) => BooksOf(user).FirstOrDefault(b => b.EpubId == epubId);

        #region CSRF and reader sessions
        public string NewCsrfToken()
        {
            var token = NewToken();
            lock (_sync)
            {
                _csrfTokens.Add(token);
            }
            return token;
        }

        public bool IsCsrfToken(string token)
        {
            lock (_sync)
            {
                return token != null && _csrfTokens.Contains(token);
            }
        }

        public ReaderSession OpenSession(UserData user, BookData book, TimeSpan lifetime)
        {
            var session = new ReaderSession { Id = NewToken(), CsrfToken = NewCsrfToken(), User = user, Book = book, Expires = DateTimeOffset.UtcNow + lifetime };
            lock (_sync)
            {
                _sessions[session.Id] = session;
            }
            return session;
        }

        /// <summary>
        /// The session with this id while it lives; null when unknown or expired.
        /// </summary>
        public ReaderSession LiveSession(string id)
        {
            lock (_sync)
            {
                return id != null && _sessions.TryGetValue(id, out var session) && session.Expires > DateTimeOffset.UtcNow ? session : null;
            }
        }
        #endregion

        #region Devices and offline sessions
        /// <summary>
        /// One device info per user and device UUID: a device that registers again keeps its id
        /// and gets its new description.
        /// </summary>
        public DeviceInfo SaveDeviceInfo(UserData user, string uuid, string description)
        {
            lock (_sync)
            {
                var info = _deviceInfos.FirstOrDefault(d => d.User == user && d.Uuid == uuid);
                if (info == null)
                {
                    info = new DeviceInfo
                    {
                        Id = (_nextId++).ToString(),
                        User = user,
                        Uuid = uuid,
                        Created = DateTimeOffset.UtcNow,
                        NthOfKind = _deviceInfos.Count(d => d.User == user && d.Description == description) + 1
                    };
                    _deviceInfos.Add(info);
                }
                info.Description = description;
                return info;
            }
        }

        public DeviceInfo FindDeviceInfo(UserData user, string id)
        {
            lock (_sync)
            {
                return _deviceInfos.FirstOrDefault(d => d.User == user && d.Id == id);
            }
        }

        /// <summary>
        /// Opens an offline session for the book on the device, replacing the device's earlier
        /// session of that book; null when other devices already hold the book's device limit.
        /// </summary>
        public OfflineSession OpenOfflineSession(UserData user, BookData book, DeviceInfo device)
        {
            lock (_sync)
            {
                var active = _offlineSessions.Where(s => s.User == user && s.Book == book && s.Active).ToList();
                if (active.Where(s => s.Device != device).Select(s => s.Device).Distinct().Count() >= book.DeviceLimit)
                {
                    return null;
                }

                foreach (var replaced in active.Where(s => s.Device == device))
                {
                    replaced.Active = false;
                    replaced.EndDate = DateTimeOffset.UtcNow;
                }

                var session = new OfflineSession { Id = _nextId++, User = user, Book = book, Device = device, Active = true, Created = DateTimeOffset.UtcNow };
                _offlineSessions.Add(session);
                return session;
            }
        }

        public OfflineSession FindOfflineSession(UserData user, long id)
        {
            lock (_sync)
            {
                return _offlineSessions.FirstOrDefault(s => s.User == user && s.Id == id);
            }
        }

        /// <summary>
        /// Counts one poll of the session and tells whether its offline URLs are ready.
        /// </summary>
        public bool Poll(OfflineSession session)
        {
            lock (_sync)
            {
                session.Polls++;
                return session.Polls > 1;
            }
        }

        public void EndOfflineSession(OfflineSession session, DateTimeOffset endDate)
        {
            lock (_sync)
            {
                session.Active = false;
                session.EndDate = endDate;
            }
        }

        public List<OfflineSession> ActiveOfflineSessions(UserData user, long? ownedBookId)
        {
            lock (_sync)
            {
                return _offlineSessions.Where(s => s.User == user && s.Active && (ownedBookId == null || s.Book.OwnedBookId == ownedBookId)).ToList();
            }
        }

        /// <summary>
        /// The user's latest active offline session: its book is the one whose offline index page
        /// "/r/" is asked for.
        /// </summary>
        public OfflineSession LatestOfflineSession(UserData user) => ActiveOfflineSessions(user, null).LastOrDefault();
        #endregion

        #region Bookmarks, annotations, reading positions, flashcard decks
        /// <summary>
        /// The user's objects of a kind, of one epub when given, as copies.
        /// </summary>
        public List<ReaderObject> Objects(UserData user, string kind, long? epubId)
        {
            lock (_sync)
            {
                return _objects.Where(o => o.User == user && o.Kind == kind && (epubId == null || o.EpubId == epubId))
                               .Select(Copy).ToList();
            }
        }

        public ReaderObject FindObject(UserData user, string kind, long id)
        {
            lock (_sync)
            {
                var found = _objects.FirstOrDefault(o => o.User == user && o.Kind == kind && o.Id == id);
                return found == null ? null : Copy(found);
            }
        }

        /// <summary>
        /// Stores the body as a new object: the server gives it its id and last_modified, and its
        /// owner when the body names none.
        /// </summary>
        public ReaderObject AddObject(UserData user, string kind, long epubId, JsonObject body)
        {
            lock (_sync)
            {
                var stored = new ReaderObject { Id = _nextId++, User = user, Kind = kind, EpubId = epubId };
                stored.Data = Stamp(body, stored);
                _objects.Add(stored);
                return Copy(stored);
            }
        }

        /// <summary>
        /// Replaces the object's data with the body, keeping its id; null when there is no such object.
        /// </summary>
        public ReaderObject ReplaceObject(UserData user, string kind, long id, long? epubId, JsonObject body)
        {
            lock (_sync)
            {
                var stored = _objects.FirstOrDefault(o => o.User == user && o.Kind == kind && o.Id == id);
                if (stored == null)
                {
                    return null;
                }
                stored.EpubId = epubId ?? stored.EpubId;
                stored.Data = Stamp(body, stored);
                return Copy(stored);
            }
        }

        public bool RemoveObject(UserData user, string kind, long id)
        {
            lock (_sync)
            {
                return _objects.RemoveAll(o => o.User == user && o.Kind == kind && o.Id == id) > 0;
            }
        }

        private static JsonObject Stamp(JsonObject body, ReaderObject stored)
        {
            var data = (JsonObject)body.DeepClone();
            data["id"] = stored.Id;
            data["owner"] ??= stored.User.PlatformUserId;
            data["last_modified"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffff");
            return data;
        }

        private static ReaderObject Copy(ReaderObject o) =>
            new ReaderObject { Id = o.Id, User = o.User, Kind = o.Kind, EpubId = o.EpubId, Data = (JsonObject)o.Data.DeepClone() };
        #endregion
    }
}
