/*
 * Builds a room tile's text from the tile's own fields, adding the description and tunnel lines
 * only when present.
 */
using System.Linq;
using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// A room tile's name, text, ability cost and doors as printed (unrotated).
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class RoomDetail : HideActive
    {

        public void Set(RoomTile tile)
        {
            // Tile 0, for example, has no ability, so it shows "Tunnel (Overpass)" and "No
            // ability", then four doors each worth 0pt.
            GetComponent<Text>().text = tile.name
                + (string.IsNullOrEmpty(tile.description) ? "" : "\n" + tile.description)
                + (tile.tunnel != Tunnel.None ? "\nTunnel (" + tile.tunnel + ")" : "")
                + (tile.ability != null ? "\nAbility costs: " + tile.abilityCost : "\nNo ability")
                + "\nDoors: " + string.Join(", ", tile.doors.Select(door => door.direction + " " + door.cost + " " + door.points + "pt"));
        }
    }
}
