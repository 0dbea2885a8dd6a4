// Stands in for the back-office server's storage: technicians, mobile databases, check-outs and sessions in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace FreedomServer
{
    /// <summary>
    /// DIR/technicians.json (written by the tester), DIR/databases/&lt;name&gt;.sqlite (one file per mobile
    /// database) and DIR/state.json (database ids, check-outs and sign-in sessions, kept between runs).
    /// </summary>
    public sealed class FreedomStore
    {
        public sealed class DatabaseState
        {
            public Guid Id { get; set; }
            public Guid? CheckedOutTo { get; set; }
            public Guid? DetailsId { get; set; }
            public DateTime? CheckOutDate { get; set; }
            public string LastUploadHash { get; set; }
            public DateTime? LastUpload { get; set; }
        }

        public sealed class Session
        {
            public string Token { get; set; }
            public string RefreshToken { get; set; }
            public Guid TechId { get; set; }
            public string Database { get; set; }
            public DateTime Expires { get; set; }
            public DateTime RefreshExpires { get; set; }
            public Guid? RequestedTech { get; set; }
            public Guid? RequestedDetailsId { get; set; }
        }

        public sealed class State
        {
            public Dictionary<string, DatabaseState> Databases { get; set; } = new Dictionary<string, DatabaseState>();
            public List<Session> Sessions { get; set; } = new List<Session>();
        }

        private static readonly JsonSerializerOptions FileJson = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        private readonly object _lock = new object();
        private readonly string _statePath;
        private readonly State _state;

        public FreedomStore(string dir, TimeSpan tokenLifetime)
        {
            Dir = Path.GetFullPath(dir);
            TokenLifetime = tokenLifetime;
            Directory.CreateDirectory(Path.Combine(Dir, "databases"));
            _statePath = Path.Combine(Dir, "state.json");
            _state = File.Exists(_statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath), FileJson) : new State();
        }

        public string Dir { get; }
        public TimeSpan TokenLifetime { get; }
        public static TimeSpan RefreshLifetime { get; } = TimeSpan.FromDays(30);

        public string DbPath(string name) => Path.Combine(Dir, "databases", name + ".sqlite");

        /// <summary>
        /// Runs <paramref name="work"/> under the store's lock and saves the state afterwards.
        /// </summary>
        public T Locked<T>(Func<State, T> work)
        {
            lock (_lock)
            {
                var result = work(_state);
                _state.Sessions.RemoveAll(s => s.RefreshExpires < DateTime.UtcNow);
                var tmp = _statePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_state, FileJson));
                File.Move(tmp, _statePath, true);
                return result;
            }
        }

        /// <summary>
        /// The databases present in DIR/databases, each given a lasting id the first time it is seen.
        /// </summary>
        public List<(string Name, DatabaseState State)> Databases(State state)
        {
            return Directory.GetFiles(Path.Combine(Dir, "databases"), "*.sqlite")
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(n => n, StringComparer.Ordinal)
                .Select(n => (n, Db(state, n)))
                .ToList();
        }

        /// <summary>
        /// The state of the database named <paramref name="name"/>, or null when it has no file.
        /// </summary>
        public DatabaseState Db(State state, string name)
        {
            if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || !File.Exists(DbPath(name)))
            {
                return null;
            }
            if (!state.Databases.TryGetValue(name, out var db))
            {
                state.Databases[name] = db = new DatabaseState { Id = Guid.NewGuid() };
            }
            return db;
        }

        public List<Technician> Technicians()
        {
            var path = Path.Combine(Dir, "technicians.json");
            return File.Exists(path) ? JsonSerializer.Deserialize<List<Technician>>(File.ReadAllText(path), FileJson) : new List<Technician>();
        }

        /// <summary>
        /// An active technician with this user name (case ignored) or id, else null.
        /// </summary>
        public Technician Tech(string userName = null, Guid? id = null)
        {
            return Technicians().FirstOrDefault(t => t.Active &&
                (id != null ? t.Id == id : t.UserName != null && string.Equals(t.UserName, userName, StringComparison.OrdinalIgnoreCase)));
        }

        public Session FindSession(string authorization)
        {
            const string bearer = "Bearer ";
            if (authorization == null || !authorization.StartsWith(bearer, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var token = authorization.Substring(bearer.Length).Trim();
            lock (_lock)
            {
                return _state.Sessions.FirstOrDefault(s => s.Token == token && s.Expires > DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Gives <paramref name="session"/> a fresh random token pair with new expiry times.
        /// </summary>
        public void Renew(Session session)
        {
            session.Token = NewToken();
            session.RefreshToken = NewToken();
            session.Expires = DateTime.UtcNow + TokenLifetime;
            session.RefreshExpires = DateTime.UtcNow + RefreshLifetime;
        }

        private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
