using HakuMod.Survivors.Haku.Components;
using KizunaMod;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace HakuMod.Survivors.Haku.Bonds {
    /// <summary>
    /// Somewhere Haku can be inside: one of her panes, a kunai of a bonded Minato, or the orb a
    /// bonded Six Paths Naruto holds. The default stop is nothing.
    /// </summary>
    public struct MirrorStop {
        public enum Kind { Nothing, Pane, Kunai, Orb }

        public Kind kind;
        public Vector3 point;
        public IceMirror mirror;

        // A pane whose mirror is gone falls back to where it stood.
        public Vector3 Center => mirror ? mirror.Center : point;
        public bool IsSomething => kind != Kind.Nothing;

        // The same pane, the orb (there is only one, and it moves), or a kunai at the same spot.
        public bool Same(MirrorStop other) => kind == other.kind
            && (kind == Kind.Pane ? mirror == other.mirror : kind == Kind.Orb || (point - other.point).sqrMagnitude < 0.01f);

        public static MirrorStop Of(IceMirror mirror) => new MirrorStop { kind = Kind.Pane, point = mirror.Center, mirror = mirror };
    }

    public static class MirrorStops {
        private const string minatoBody = "MinatoBody", sageBody = "NarutoSixPathsBody";

        // Just behind a pane's face; at a kunai or in the orb itself.
        public static Vector3 Inside(MirrorStop stop) => stop.mirror ? stop.mirror.InsidePoint : stop.point;

        // Out in front of a pane, facing out of it; from a kunai or the orb, the way she looks.
        public static Vector3 Outside(MirrorStop stop, Vector3 forward, out Vector3 facing) {
            facing = stop.mirror ? stop.mirror.Facing : forward;
            return stop.mirror ? stop.mirror.OutsidePoint : stop.point;
        }

        // A pane lasts while its mirror stands, a kunai while it lies there, and the orb while a
        // partner holds it; the orb moves, so the stop follows it.
        public static bool StillThere(CharacterBody haku, ref MirrorStop stop) {
            switch (stop.kind) {
                case MirrorStop.Kind.Pane:
                    return stop.mirror && !stop.mirror.Going;
                case MirrorStop.Kind.Kunai:
                    foreach (Vector3 kunai in Kunai(haku)) if ((kunai - stop.point).sqrMagnitude < 0.01f) return true;
                    return false;
                case MirrorStop.Kind.Orb:
                    if (!Orb(haku, out Vector3 orb, out _)) return false;
                    stop.point = orb;
                    return true;
                default:
                    return false;
            }
        }

        // The kunai her bonded Minatos have set down, the places they share.
        public static IEnumerable<Vector3> Kunai(CharacterBody haku) {
            if (!haku) yield break;
            foreach (CharacterBody minato in Kizuna.Partners(haku, minatoBody))
                foreach (Vector3 kunai in Kizuna.Places("Minato.Kunai", minato)) yield return kunai;
        }

        // The orb a bonded Six Paths Naruto holds out; the first one found.
        public static bool Orb(CharacterBody haku, out Vector3 point, out CharacterBody holder) {
            point = Vector3.zero;
            holder = null;
            if (!haku) return false;
            foreach (CharacterBody sage in Kizuna.Partners(haku, sageBody)) {
                Transform orb = Kizuna.Anchor(sage ? sage.gameObject : null, "Orb");
                if (!orb) continue;
                point = orb.position;
                holder = sage;
                return true;
            }
            return false;
        }
    }
}
