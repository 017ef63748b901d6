/*
 * Unity component that stores the latest constructed instance in a static field; its Steam queries
 * all return null and CancelAuthTicket does nothing.
 */
using UnityEngine;

namespace Calvabex.GemRush {
public class SteamWatcher : MonoBehaviour
{

	public static SteamWatcher one;
	public SteamWatcher ()
	{ one = this; }

	public bool authTicketReady { get; protected set; }

	public string PersonaName ()
	{
		return null;
	}

	public ulong? SteamID ()
	{
		return null;
	}

	public string LoginAuthTicketData ()
	{
		return null;
	}

	public void CancelAuthTicket ()
	{}
}
}
