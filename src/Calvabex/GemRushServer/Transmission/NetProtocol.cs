/*
 * Serializable messages passed between game client and server: login requests and results,
 * session-tagged payloads, generic responses, chat, paging, game settings and state, players,
 * order logs and achievement data. DateTime fields are NonSerialized, so each such type mirrors
 * them in round-trip "o" strings. The sender must copy dates to strings before serializing, and
 * the receiver must copy strings back to dates afterwards. LoginRequest factories fill only the
 * fields their request type uses and leave the rest null or zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calvabex.GemRush;

namespace Calvabex.GemRushServer.Transmission
{

/// <summary>
/// One login-related call; apiVer is carried over by the copy constructor and Refresh but never set
/// by the factories.
/// </summary>
[Serializable]
public class LoginRequest {

	public RequestType requestType;
	public enum RequestType { CheckAvailability, Login, Create, CreateOrLogin }
	public int apiVer;
	public string displayname;
	public string loginname;
	public string password;
	public string email;
	public string steamTicket;

	public LoginRequest ()
	{}

	/// <summary>
	/// Copies all seven fields; strings are immutable, so the copy shares no mutable state with the
	/// source.
	/// </summary>
	public LoginRequest (LoginRequest toCopy)
	{
		requestType = toCopy.requestType;
		apiVer = toCopy.apiVer;
		displayname = toCopy.displayname;
		loginname = toCopy.loginname;
		password = toCopy.password;
		email = toCopy.email;
		steamTicket = toCopy.steamTicket;
	}

		
	public const int minNameLength = 2;
	public const int maxNameLength = 32;

	/// <summary>
	/// Login name must be non-null and 2 to 32 characters inclusive; a null or empty display name
	/// is allowed, but any other must meet the same bounds. Example: loginname "ab" with
	/// displayname "x" fails because of the one-character display name.
	/// </summary>
	public bool MeetsNameLengthRequirements ()
	{
		if (loginname.Length < minNameLength || loginname.Length > maxNameLength) {
			return false;
		}
		if (displayname != null && displayname.Length > 0) {
			if (displayname.Length < minNameLength || displayname.Length > maxNameLength) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Only length is checked, 2 to 32 inclusive; LegalDisplayName applies the identical rule, and
	/// a null name throws on the Length access.
	/// </summary>
	public static bool LegalLoginName (string name)
	{
		if (name.Length < minNameLength || name.Length > maxNameLength) {
			return false;
		}
		return true;
	}

	public static bool LegalDisplayName (string name)
	{
		if (name.Length < minNameLength || name.Length > maxNameLength) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Accepts any string containing '@', so "@" alone passes; a null email throws.
	/// </summary>
	public static bool LegalEmail (string email)
	{
		if (!email.Contains ("@")) {
			return false;
		}
		return true;
	}

	public static LoginRequest Check (string loginname)
	{
		var req = new LoginRequest ();
		req.requestType = RequestType.CheckAvailability;
		req.loginname = loginname;
		return req;
	}

	public static LoginRequest Pass (string loginname, string password)
	{
		var req = new LoginRequest ();
		req.requestType = RequestType.Login;
		req.loginname = loginname;
		req.password = password;
		return req;
	}

	public static LoginRequest CreateWithPass (string loginname, string password, 
		string displayname = "", string email = "")
	{
		var req = new LoginRequest ();
		req.requestType = RequestType.Create;
		req.loginname = loginname;
		req.password = password;
		req.displayname = displayname;
		req.email = email;
		return req;
	}

	/// <summary>
	/// Leaves loginname and password null and sends the ticket with a display name as CreateOrLogin
	/// rather than Login or Create.
	/// </summary>
	public static LoginRequest Steam (string ticket, string displayname)
	{
		var req = new LoginRequest ();
		req.requestType = RequestType.CreateOrLogin;
		req.displayname = displayname;
		req.steamTicket = ticket;
		return req;
	}

	/// <summary>
	/// Rebuilds a plain Login from a previous request, keeping apiVer, login name, password and
	/// Steam ticket but dropping display name and email; a prior Create or CreateOrLogin request
	/// thus becomes a Login.
	/// </summary>
	public static LoginRequest Refresh (LoginRequest prevRequest)
	{
		var req = new LoginRequest ();
		req.requestType = RequestType.Login;
		req.apiVer = prevRequest.apiVer;
		req.loginname = prevRequest.loginname;
		req.password = prevRequest.password;
		req.steamTicket = prevRequest.steamTicket;
		return req;
	}

}

[Serializable]
public class LoginResult {

	public SessionToken token;
	public long userID;
	public string displayName;
	public LoginTypes loginTypes;

	public LoginResult ()
	{}

	/// <summary>
	/// Negative userIDs -1 and -2 mark availability replies, which carry the checked name in
	/// displayName and leave token null; the constructor's userID defaults to 0.
	/// </summary>
	public const long NameExistsID = -1L;
	public static LoginResult NameExists (string name)
	{
		var res = new LoginResult ();
		res.displayName = name;
		res.userID = NameExistsID;
		return res;
	}

	public const long NameAvailableID = -2L;
	public static LoginResult NameAvailable (string name)
	{
		var res = new LoginResult ();
		res.displayName = name;
		res.userID = NameAvailableID;
		return res;
	}

	public LoginResult (SessionToken token, long userID = 0, string displayName = "")
	{
		this.token = token;
		this.userID = userID;
		this.displayName = displayName;
	}

}

[Serializable]
public class SessionToken {
    public long key;
}

/// <summary>
/// Base wrapper holding only a session token; SessionAnd&lt;T&gt; adds a payload, StrongSession
/// adds a password, and StrongSessionAnd&lt;T&gt; adds both.
/// </summary>
[Serializable]
public class SessionAnd {
	public SessionToken token;
}

[Serializable]
public class SessionAnd<T> : SessionAnd {
	public T data;

	public SessionAnd (SessionToken token, T data)
	{
		this.token = token;
		this.data = data;
	}
}

[Serializable]
public class StrongSession : SessionAnd {
	public string password;

	public StrongSession (SessionToken token, string password)
	{
		this.token = token;
		this.password = password;
	}
}

[Serializable]
public class StrongSessionAnd<T> : StrongSession {
	public T data;

	public StrongSessionAnd (SessionToken token, string password, T data) 
		: base (token, password)
	{
		this.data = data;
	}
}

[Serializable]
public class Chat {
	public long playerID;
	public string content;
	public Style style;
	public int pastOrders;
	/// <summary>
	/// Serialization skips sentTime, so sentTimeStr must be filled by CopyDateToString to carry it.
	/// </summary>
	[NonSerialized]
	public DateTime sentTime;
	public string sentTimeStr;

	public Chat ()
	{}

	public void CopyDateToString ()
	{
		sentTimeStr = sentTime.ToString ("o");
	}

	public void CopyStringToDate ()
	{
		// The TryParse result is ignored, so an unparseable or null string leaves sentTime at
		// DateTime.MinValue; RoundtripKind restores the UTC or local kind written by "o".
		DateTime.TryParse (sentTimeStr, null, DateTimeStyles.RoundtripKind, out sentTime);
	}

	public Chat (string message, Style style = Style.Text)
	{
		content = message;
		this.style = style;
	}

	public enum Style {
		Text
	}

	/// <summary>
	/// Value equality over playerID, style, pastOrders, content and sentTime; sentTimeStr is not
	/// compared, and DateTime equality compares ticks only, ignoring Kind. Two nulls are equal, one
	/// null is not.
	/// </summary>
	public static bool operator == (Chat l, Chat r)
	{
		if (object.ReferenceEquals (l, r))
			return true;
		if (object.ReferenceEquals (l, null))
			return false;
		if (object.ReferenceEquals (r, null))
			return false;
		if (l.playerID != r.playerID)
			return false;
		if (l.style != r.style)
			return false;
		if (l.pastOrders != r.pastOrders)
			return false;
		if (l.content != r.content)
			return false;
		if (l.sentTime != r.sentTime)
			return false;
		return true;
	}

	public static bool operator != (Chat l, Chat r)
	{
		return !(l == r);
	}

	public override bool Equals (object obj)
	{
		// Delegates to ==, so Equals and the operators agree; a non-Chat or null argument gives
		// false.
		return obj is Chat && this == (Chat) obj;
	}

	public override int GetHashCode ()
	{
		// XORs the same fields that == compares, so chats equal under == hash equally; content
		// must be non-null here.
		int h = content.GetHashCode ();
		h ^= playerID.GetHashCode ();
		h ^= sentTime.GetHashCode ();
		h ^= (int)style;
		h ^= pastOrders;
		return h;
	}

}

[Serializable]
public class PassResetRequest {
	public string email;
	public PassResetRequest ()
	{}
	public PassResetRequest (string email)
	{
		this.email = email;
	}
}

[Serializable]
public enum RespCode {
	Success = 0,
	GeneralError = 1,
	AccessDenied = 2,
	InvalidState = 3, // e.g. game deleted/changed in the meantime
}

[Serializable]
public class Response {
	public string message;
	public RespCode code;
	public Response ()
	{}
	public bool IsSuccess ()
	{ return code == RespCode.Success; }
}
[Serializable]
public class Response<T> : Response {
	public T data;

	public Response (T data, string message = "", RespCode code = RespCode.Success)
	{
		this.data = data;
		this.message = message;
		this.code = code;
	}

	/// <summary>
	/// Failed response whose data stays default(T), null for reference types; code defaults to
	/// GeneralError.
	/// </summary>
	public static Response<T> Fail (
		string message,
		RespCode code = RespCode.GeneralError
	)
	{
		return new Response<T> (default(T), message, code);
	}

}

[Serializable]
public class UpdateRequest {

	public string prevTimestamp;

	public UpdateRequest ()
	{}

	public UpdateRequest (string str)
	{
		prevTimestamp = str;
	}

	public UpdateRequest (DateTime t)
	{
		// Formats with "o" so the timestamp matches the round-trip strings stored on games and
		// chats.
		prevTimestamp = t.ToString ("o");
	}

}

[Serializable]
public class Pagination {

	public int page;

	public const int defaultResultsPerPage = 6;
	public int perPage = defaultResultsPerPage;

	public Pagination ()
	{}

	public Pagination (int page, int perPage = defaultResultsPerPage)
	{
		this.page = page;
		this.perPage = perPage;
	}

	/// <summary>
	/// Pages are zero-based: page 2 with 6 per page skips 12 results.
	/// </summary>
	public int Offset ()
	{
		return page * perPage;
	}

}

[Serializable]
public class Page<T> {
	public int number;
	public int pageCount;
	public List<T> data;
	public Page ()
	{}
	public Page (int index, int pageCount, List<T> elements)
	{
		this.number = index;
		this.pageCount = pageCount;
		this.data = elements;
	}
}

[Serializable]
public class PageOfNetGame : Page<NetGame> {
	public PageOfNetGame ()
	{}
}

[Serializable]
public class NetGameSettings {

	public long gameID;
	public string description = string.Empty;
	public GameFlags flags;
	public int maxPlayers;
	public int turnTime;
	public int gameTime;

	public NetGameSettings ()
	{}

	public NetGameSettings (NetGameSettings toCopy)
	{
		this.gameID = toCopy.gameID;
		this.description = toCopy.description;
		this.flags = toCopy.flags;
		this.maxPlayers = toCopy.maxPlayers;
		this.turnTime = toCopy.turnTime;
		this.gameTime = toCopy.gameTime;
	}

	/// <summary>
	/// A set Crisis bit selects Crisis; every other flag combination, including none, means Rush.
	/// </summary>
	public GameMode Mode ()
	{
		if ((flags & GameFlags.Crisis) == 0) {
			return GameMode.Rush;
		} else {
			return GameMode.Crisis;
		}
	}
}

[Serializable]
public class NetGame : NetGameSettings {

	public Status status;
	public long activeUserID;
	public string ordersJson = string.Empty;
	public List<NetPlayer> players;
	public List<Chat> chat;
	[NonSerialized]
	public DateTime turnStartTime;
	[NonSerialized]
	public DateTime createdTime, modifiedTime;
	public string turnStartTimeStr, createdTimeStr, modifiedTimeStr;

	public NetGame ()
	{}

	/// <summary>
	/// Must run before serializing, since the DateTime fields are NonSerialized and would otherwise
	/// be lost.
	/// </summary>
	public void CopyDatesToStrings ()
	{
		turnStartTimeStr = turnStartTime.ToString ("o");
		createdTimeStr = createdTime.ToString ("o");
		modifiedTimeStr = modifiedTime.ToString ("o");
	}

	/// <summary>
	/// Run after deserializing; a failed parse sets that date to DateTime.MinValue without raising
	/// an error.
	/// </summary>
	public void CopyStringsToDates ()
	{
		DateTime.TryParse (turnStartTimeStr, null, DateTimeStyles.RoundtripKind, out turnStartTime);
		DateTime.TryParse (createdTimeStr, null, DateTimeStyles.RoundtripKind, out createdTime);
		DateTime.TryParse (modifiedTimeStr, null, DateTimeStyles.RoundtripKind, out modifiedTime);
	}

	/// <summary>
	/// Sets both representations together, so the modified time needs no CopyDatesToStrings call.
	/// </summary>
	public void SetModifiedNow ()
	{
		modifiedTime = DateTime.UtcNow;
		modifiedTimeStr = modifiedTime.ToString ("o");
	}

	/// <summary>
	/// Only New or Closed games can be opened; Open is the single joinable status.
	/// </summary>
	public bool IsOpenable ()
	{
		switch (status) {
		case Status.New: case Status.Closed:
			return true;
		default: return false;
		}
	}

	public bool IsJoinable ()
	{
		return status == Status.Open;
	}

	/// <summary>
	/// Relies on Status numeric order: Starting (20) and above count as started and Finished (100)
	/// as ended, so IsInProgress is true for Starting, InProgress and Paused. New statuses must be
	/// numbered to fit these ranges.
	/// </summary>
	public bool HasStarted ()
	{
		return status >= Status.Starting;
	}

	public bool HasEnded ()
	{
		return status >= Status.Finished;
	}

	public bool IsInProgress ()
	{
		return HasStarted () && !HasEnded ();
	}

	/// <summary>
	/// Seconds elapsed since the turn began minus turnTime, truncated toward zero; negative while
	/// turn time remains. Example: turnTime 86400 and 90000 seconds elapsed gives 3600.
	/// </summary>
	public int BankNeeded (DateTime now)
	{
		int diff = (int)(now - turnStartTime).TotalSeconds;
		diff -= turnTime;
		return diff;
	}

	/// <summary>
	/// Expires once the overrun exceeds gameTime; with the one-day defaults that is after more than
	/// 172800 seconds since turn start.
	/// </summary>
	public bool TimeExpired (DateTime now)
	{
		return BankNeeded (now) > gameTime;
	}

	/// <summary>
	/// Uses UtcNow, matching the UtcNow stamp NewWithDefaultSettings puts in turnStartTime.
	/// </summary>
	public int BankNeeded ()
	{
		return BankNeeded (DateTime.UtcNow);
	}

	public bool TimeExpired ()
	{
		return TimeExpired (DateTime.UtcNow);
	}
	
	/// <summary>
	/// Values are spaced into bands (0, 10s, 20s, 100) that HasStarted and HasEnded compare
	/// numerically.
	/// </summary>
	public enum Status {
		New = 0,
		Open = 10, // joinable
		Closed = 11,
		Full = 12,
		Starting = 20,
		InProgress = 21,
		Paused = 22,
		Finished = 100,
	}

	public static NetGame NewWithDefaultSettings ()
	{
		var g = new NetGame ();
		g.status = Status.New;
		// Defaults.
		g.maxPlayers = GameState.maxPlayers;
		// One day in seconds, 86400, for both the turn allowance and the extra game time.
		g.turnTime = g.gameTime = 1 * 24 * 60 * 60;
		// Default times.
		g.createdTime = g.turnStartTime = g.modifiedTime = DateTime.UtcNow;
		// Fills the string mirrors at once so a freshly created game serializes with its times.
		g.CopyDatesToStrings ();
		return g;
	}

}

[Serializable]
public class NetPlayer {

	public long playerID;
	public long userID;
	public int playerNum;
	public string name;
	public Flags flags;
	public int timeBank;

	/// <summary>
	/// Sentinel userID; -10 does not collide with LoginResult's -1 and -2.
	/// </summary>
	public const long deletedUserID = -10L;

	public NetPlayer ()
	{}

	/// <summary>
	/// The skill sits in bits 8 to 15 of flags, and shifting right by SkillMaskOffset moves it
	/// down. Example: flags 0x0301 (Hide plus skill bits 0x03) gives Skill 3.
	/// </summary>
	public Skill PreferredSkill ()
	{
		return (Skill)((int)flags >> (int)Flags.SkillMaskOffset);
	}

	public enum Flags {
		None = 0,
		Hide = 1 << 0,
		SkillMask = 0xFF00,
		/// <summary>
		/// A shift count kept in the enum, not a flag bit.
		/// </summary>
		SkillMaskOffset = 8,
	}
}

[Serializable]
public class OrderLog {

	public int dataVersion = 1;
	public List<Order> orders = new List<Order> ();

	public OrderLog ()
	{}

	public OrderLog (params Order[] args)
	{
		orders.AddRange (args);
	}

}

[Serializable]
public class ColorRequest {
	public long playerID;
	public int color;
	public ColorRequest (long playerID, int color)
	{ this.playerID = playerID; this.color = color; }
}

[Serializable]
public class SkillRequest {
	public long playerID;
	public Skill skill;
	public SkillRequest (long playerID, Skill skill)
	{ this.playerID = playerID; this.skill = skill; }
}

[Serializable]
public class AchievementData {
	public long userID;
	public string data;
	public string modifiedTimeStr;
	public AchievementData ()
	{}
	public AchievementData (long userID, string data = null, string timeStr = null)
	{
		this.userID = userID;
		this.data = data;
		this.modifiedTimeStr = timeStr;
	}
}

[Serializable]
public class GameRequest {
	/// <summary>
	/// These defaults differ from NetGame.NewWithDefaultSettings: 100000 and 200000 here against
	/// 86400 for both there.
	/// </summary>
	public string description = "Just Another Game";
	public int[] playerColors;
	public GameFlags flags;
	public int turnTime = 100000;
	public int gameTime = 200000;
	public GameRequest ()
	{}
}

[Serializable]
public class OrderReport {
	public Order order;
	public OrderLegality result;
	public OrderReport ()
	{}
}
}
