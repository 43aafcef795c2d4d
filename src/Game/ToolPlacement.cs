/*
 * Turns a normalized dock position into a world point on the ship floor. It casts a ray down
 * through the ship's local space. It falls back to a fixed floor height, then a spawn point, when
 * the ray or ship is missing.
 */
using UnityEngine;
namespace LCF.Game
{
    internal static class ToolPlacement
    {
        internal static Vector3 WorldPosition(StartOfRound round, Vector2 position)
        {
            var fallback = Fallback(round);
            var ship = round?.elevatorTransform;
            if (ship == null) return fallback;
            // The returned x and y are used as the ship-local x and z.
            var local = ShipFloor.ToLocal(position);
            var top = ship.TransformPoint(new Vector3(local.x, 3.46f, local.y));
            var bottom = ship.TransformPoint(new Vector3(local.x, -1.04f, local.y));
            var downward = bottom - top;
            // The ray runs from local height 3.46 down to -1.04 and ignores triggers. A hit is
            // lifted 0.4 along the ship's up axis.
            if (Physics.Raycast(top, downward.normalized, out var hit, downward.magnitude, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                return hit.point + ship.up * 0.4f;
            // With no hit, a fixed local height of 0.36 is used.
            return ship.TransformPoint(new Vector3(local.x, 0.36f, local.y));
        }
        private static Vector3 Fallback(StartOfRound round)
        {
            // Uses the first non-null spawn point; failing that, the round's own position, or the
            // world origin without a round.
            if (round?.playerSpawnPositions != null)
                foreach (var spawn in round.playerSpawnPositions)
                    if (spawn != null) return spawn.position + Vector3.up * 0.4f;
            return (round != null ? round.transform.position : Vector3.zero) + Vector3.up * 0.4f;
        }
    }
}
