// Stand-in for KizunaMod, the bond library (another mod): a small working replacement written from its callers.
using System.Collections.Generic;
using UnityEngine;

namespace KizunaMod.Components
{
    // The named transforms a partner's body exposes during a combo (Dragon, Moon, Rasengan...).
    // Kept as two lists so Instantiate copies them.
    public class KizunaAnchors : MonoBehaviour
    {
        public List<string> names = new List<string>();
        public List<Transform> points = new List<Transform>();

        public void Set(string name, Transform point)
        {
            int i = names.IndexOf(name);
            if (i >= 0) points[i] = point;
            else { names.Add(name); points.Add(point); }
        }

        public Transform Find(string name)
        {
            int i = names.IndexOf(name);
            return i >= 0 && points[i] ? points[i] : null;
        }
    }
}
