/*
 * Draws pip rows for registered bodies. The first Register hooks HUD.Awake so every HUD gets a
 * Panel. Each frame the Panel finds the Source for its target body by catalog name, rebuilding its
 * widgets only when that Source changes. It then colours the pips from filled and writes points.
 * With two Sources for one name, the first registered is used.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HakuMod.Modules
{
    // A small HUD panel for a body: a row of pips and a point count, shown while the HUD follows a
    // body of that name.
    public static class PipHud
    {
        /// <summary>
        /// Per-body settings: pips is the row length, filled and points are read every frame for
        /// the target body, and slot picks the row height.
        /// </summary>
        public class Source
        {
            public string bodyName;
            public int pips;
            public Func<CharacterBody, int> filled;
            public Func<CharacterBody, int> points;
            public Color color = Color.white;
            public int slot;
        }

        private static readonly List<Source> sources = new List<Source>();

        public static void Register(Source source)
        {
            // Hooked only on the first call, so later sources share the one Panel per HUD.
            if (sources.Count == 0) On.RoR2.UI.HUD.Awake += (orig, self) => { orig(self); self.gameObject.AddComponent<Panel>().hud = self; };
            sources.Add(source);
        }

        private static Source SourceOf(CharacterBody body)
        {
            if (!body) return null;
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            return sources.Find(s => s.bodyName == name);
        }

        private class Panel : MonoBehaviour
        {
            private static readonly Color empty = new Color(0.2f, 0.2f, 0.2f, 0.6f);
            public HUD hud;
            private Source shown;
            private GameObject root;
            private Image[] pips = new Image[0];
            private TextMeshProUGUI points;

            private void Update()
            {
                GameObject target = hud ? hud.targetBodyObject : null;
                CharacterBody body = target ? target.GetComponent<CharacterBody>() : null;
                Source source = SourceOf(body);
                // Build runs only when the Source changes, including to or from none, which
                // removes the old widgets.
                if (source != shown) Build(source);
                if (source == null) return;

                int filled = source.filled != null ? source.filled(body) : 0;
                // A filled count of 3 with 5 pips colours the first three; counts above the row
                // fill all of it, and counts below zero fill none.
                for (int i = 0; i < pips.Length; i++) pips[i].color = i < filled ? source.color : empty;
                if (points) points.text = source.points != null ? source.points(body).ToString() : "";
            }

            private void Build(Source source)
            {
                if (root) Destroy(root);
                shown = source;
                pips = new Image[0];
                points = null;
                if (source == null) return;

                root = new GameObject("PipHud", typeof(RectTransform));
                RectTransform rect = (RectTransform)root.transform;
                rect.SetParent(transform, false);
                // above the skill bar, one row per slot
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
                // Example: slot 1 sits 120 + 28 = 148 pixels above the bottom centre, and 3 pips
                // make the panel 24 × 3 + 48 = 120 wide.
                rect.anchoredPosition = new Vector2(0f, 120f + 28f * source.slot);
                rect.sizeDelta = new Vector2(24f * Mathf.Max(1, source.pips) + 48f, 24f);

                // A negative pip count gives no pips.
                pips = new Image[Mathf.Max(0, source.pips)];
                for (int i = 0; i < pips.Length; i++)
                {
                    GameObject pip = new GameObject("Pip" + i, typeof(RectTransform));
                    RectTransform pipRect = (RectTransform)pip.transform;
                    pipRect.SetParent(rect, false);
                    // Pips are 18 pixels square and 24 apart, and the points label starts right
                    // after the last one.
                    pipRect.anchoredPosition = new Vector2(24f * i, 0f);
                    pipRect.sizeDelta = new Vector2(18f, 18f);
                    pips[i] = pip.AddComponent<Image>();
                }
                if (source.points != null)
                {
                    GameObject label = new GameObject("Points", typeof(RectTransform));
                    RectTransform labelRect = (RectTransform)label.transform;
                    labelRect.SetParent(rect, false);
                    labelRect.anchoredPosition = new Vector2(24f * pips.Length, 0f);
                    labelRect.sizeDelta = new Vector2(48f, 24f);
                    points = label.AddComponent<TextMeshProUGUI>();
                    points.color = source.color;
                }
            }
        }
    }
}
