using System;
using System.Collections.Generic;

namespace Calvabex.GemRush
{
    [Serializable]
    public class RoomTile
     {
        /// <summary>
        /// Both aliases return id, so background and writing always match the tile id.
        /// </summary>
        public int backgroundId { get { return id; } }      // Alias to identify the background this tile uses.
        public int writingId { get { return id; } }         // Alias to identify the writing this tile uses.
        public int id;                                      // Globally unique identifier for this tile.
        public string name;                                 // Name for the tile.
        public string description;
        public List<Door> doors;
        public ActionCost abilityCost;                      // Ability presence ActionCost (can be Move, Skill, or Free) and Ability (Definitions.cs) for this tile.
        public Subsequence ability;                         // If ability is null, no ability exists on this tile.
        public Tunnel tunnel = Tunnel.None;                 // If tunnel is not Tunnel.None, then this tile is a tunnel (cannot build a room on this tile directly, and cannot draw from it).

        public RoomTile(string name, int id)
        {
            // doors is never null, even for a tile with no doors.
            this.name = name; doors = new List<Door>();
            this.id = id;
        }

        public RoomTile(string name, IEnumerable<Door> doors, int id)
        {
            this.name = name; this.doors = new List<Door>(doors);
            this.id = id;
        }
    }
}
