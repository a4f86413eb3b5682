using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace HakuMod.Survivors.Haku.Components
{
    /// <summary>
    /// Draws one on-screen pin per live mirror owned by this body (or by owner, the Haku whose
    /// mirror a guest is in), only on the owning player's machine, and tints each pin by whether
    /// the mirror is within 40 units.
    /// </summary>
    public class MirrorIndicator : MonoBehaviour
    {
        // Haku's mirrors use the game's own position pin. The pin is
        // recoloured per state, and its sprites are swapped for a
        // diamond reticle in Restyle.
        private static GameObject indicatorPrefab;
        /// <summary>
        /// Keyed by mirror; a pin whose mirror is destroyed, going, or no longer local is removed
        /// in the same Update that finds it.
        /// </summary>
        private readonly Dictionary<IceMirror, Marker> markers = new Dictionary<IceMirror, Marker>();
        /// <summary>
        /// Reused every frame so the sweep below allocates nothing; removal can't happen inside the
        /// dictionary loop, so keys are gathered here first.
        /// </summary>
        private readonly List<IceMirror> gone = new List<IceMirror>();
        private CharacterBody body;
        private EntityStateMachine bodyMachine;
        public IceMirror aimed;
        // Set by HakuGift for a guest: whose mirrors to pin instead of this body's own.
        public GameObject owner;
        public bool guest;
        private static readonly Color inReach = new Color(0.62f, 0.9f, 1f, 0.95f);
        private static readonly Color outOfReach = new Color(0.55f, 0.58f, 0.66f, 0.55f);
        private const float diamondScale = 0.36f;
        private const float arrowScale = 0.33f;
        private static Texture2D diamondTexture;
        private static Sprite diamondSprite;
        // Log the pin's layout once so the asset can be identified from
        // the log: which objects it has and which sprites they use.
        private static bool logged;

        // The pin's parts, remembered at creation: beside renderers on
        // the object and on its children, UI images are in the same
        // tree.
        private class Marker
        {
            public PositionIndicator indicator;
            public SpriteRenderer[] sprites;
            public Image[] images;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Pins belong only to a live, player-controlled body this client has authority over; AI
        /// and remote copies never get them.
        /// </summary>
        private bool Mine()
        {
            return body && body.hasEffectiveAuthority && body.master && body.master.playerCharacterMasterController
                && body.healthComponent && body.healthComponent.alive;
        }

        private GameObject Whose => guest && owner ? owner : gameObject;

        private void Update()
        {
            // Loaded lazily and retried each frame until it resolves; with no prefab no pin is
            // made.
            if (!indicatorPrefab) indicatorPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/PositionIndicators/PoiPositionIndicator");
            if (!bodyMachine) bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // While inside a mirror every pin counts as in reach, and the aimed one is enlarged.
            bool invoking = bodyMachine && bodyMachine.state is SkillStates.InMirror;
            foreach (IceMirror mirror in IceMirror.all)
            {
                // Mine() is checked per mirror, so after death the loop adds nothing and the sweep
                // below clears what is left.
                if (!mirror || mirror.Going || !Mine() || mirror.Owner != Whose || !indicatorPrefab) continue;
                if (!markers.TryGetValue(mirror, out Marker m))
                {
                    GameObject obj = Instantiate(indicatorPrefab, mirror.Center, Quaternion.identity);
                    PositionIndicator indicator = obj.GetComponent<PositionIndicator>();
                    // A prefab without a PositionIndicator is discarded so no stray object stays
                    // in the scene.
                    if (!indicator) { Destroy(obj); continue; }
                    GameObject anchor = new GameObject("HakuMirrorMark");
                    // The anchor is a child of the mirror, so the pin follows it and is destroyed
                    // with it.
                    anchor.transform.SetParent(mirror.transform, false);
                    anchor.transform.position = mirror.Center;
                    indicator.targetTransform = anchor.transform;
                    Restyle(indicator);
                    // Renderers and images are cached once, including inactive ones, so the
                    // per-frame recolour does no searching.
                    m = new Marker { indicator = indicator, sprites = obj.GetComponentsInChildren<SpriteRenderer>(true), images = obj.GetComponentsInChildren<Image>(true) };
                    markers[mirror] = m;
                }
                float distance = Vector3.Distance(body.corePosition, mirror.Center);
                // Example: a mirror 55 units away is grey unless Haku is inside a mirror, when
                // every pin is bright.
                Color color = invoking || distance <= 40f ? inReach : outOfReach;
                foreach (SpriteRenderer renderer in m.sprites) if (renderer) renderer.color = color;
                foreach (Image image in m.images) if (image) image.color = color;
                // Scale is reset to 1 each frame, so the 1.6 enlargement holds only while this
                // mirror stays aimed.
                float scale = invoking && mirror == aimed ? 1.6f : 1f;
                m.indicator.transform.localScale = Vector3.one * scale;
            }
            gone.Clear();
            foreach (KeyValuePair<IceMirror, Marker> pair in markers)
                if (!pair.Key || pair.Key.Going || !Mine() || pair.Key.Owner != Whose) gone.Add(pair.Key);
            foreach (IceMirror mirror in gone)
            {
                // Destroying the pin object is enough; the anchor belongs to the mirror.
                if (markers[mirror].indicator) Destroy(markers[mirror].indicator.gameObject);
                markers.Remove(mirror);
            }
        }

        private void OnDestroy()
        {
            // Pins are separate scene objects and would outlive this component unless destroyed
            // here.
            foreach (Marker marker in markers.Values) if (marker.indicator) Destroy(marker.indicator.gameObject);
            markers.Clear();
        }

        /// <summary>
        /// Runs once per new pin. The scale factors multiply the prefab's own scale, so calling it
        /// twice on one pin would shrink it twice.
        /// </summary>
        private static void Restyle(PositionIndicator indicator)
        {
            if (!logged)
            {
                logged = true;
                LogHierarchy(indicator.transform, "");
            }
            GameObject view = indicator.insideViewObject;
            if (view)
            {
                // The pin's text labels are hidden.
                foreach (TMPro.TMP_Text text in view.GetComponentsInChildren<TMPro.TMP_Text>(true)) text.enabled = false;
                // The shape goes on the objects whose sprite is drawn:
                // either a renderer's own or an Image's, so that is
                // where a diamond goes.
                foreach (SpriteRenderer sprite in view.GetComponentsInChildren<SpriteRenderer>(true)) sprite.sprite = Diamond(sprite.sprite);
                foreach (Image image in view.GetComponentsInChildren<Image>(true))
                {
                    image.sprite = Diamond(image.sprite);
                    image.preserveAspect = true;
                }
                view.transform.localScale *= diamondScale;
            }

            GameObject offScreen = indicator.outsideViewObject;
            // The off-screen arrow is only scaled when it is a separate object, so a shared object
            // is not shrunk twice.
            if (offScreen && offScreen != view) offScreen.transform.localScale *= arrowScale;
        }

        // A diamond reticle: a soft fill with a brighter rim.
        private static Sprite Diamond(Sprite replaced)
        {
            if (!diamondTexture)
            {
                const int size = 64;
                diamondTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "texHakuMirrorMark" };
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Pixel centres are mapped to -1..1, so |dx|+|dy| is the diamond's
                        // distance: 1 at its edge, 0 at its middle.
                        float dx = (x + 0.5f) / size * 2f - 1f;
                        float dy = (y + 0.5f) / size * 2f - 1f;
                        float distance = Mathf.Abs(dx) + Mathf.Abs(dy);
                        // Multiplying by size/2 gives about one pixel of soft edge: at distance
                        // 0.97 the fill is 0.03*32 ≈ 0.96.
                        float fill = Mathf.Clamp01((1f - distance) * size * 0.5f);
                        // The rim peaks at distance 0.86 and falls to nothing 1/9 away on either
                        // side; inside the fill, alpha runs from 0.45 to 1 at the rim.
                        float ring = Mathf.Clamp01(1f - Mathf.Abs(distance - 0.86f) * 9f);
                        diamondTexture.SetPixel(x, y, new Color(1f, 1f, 1f, fill * Mathf.Lerp(0.45f, 1f, ring)));
                    }
                diamondTexture.Apply();
            }
            // The pixels-per-unit matches the replaced sprite's width, so
            // the diamond keeps the size of the sprite it stands in for.
            float pixelsPerUnit = replaced ? 64f / Mathf.Max(0.0001f, replaced.bounds.size.x) : 100f;
            // One sprite is cached and rebuilt only when a different width needs a different
            // pixels-per-unit.
            if (!diamondSprite || !Mathf.Approximately(diamondSprite.pixelsPerUnit, pixelsPerUnit))
                diamondSprite = Sprite.Create(diamondTexture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), pixelsPerUnit);
            return diamondSprite;
        }

        // The structure of the pin, logged once.
        private static void LogHierarchy(Transform transform, string indent)
        {
            List<string> parts = new List<string>();
            foreach (Component component in transform.GetComponents<Component>())
            {
                if (component is SpriteRenderer sr) parts.Add("SpriteRenderer(" + (sr.sprite ? sr.sprite.name : "-") + ")");
                else if (component is Image image) parts.Add("Image(" + (image.sprite ? image.sprite.name : "-") + ")");
                else if (component is TMPro.TMP_Text text) parts.Add("Text(" + text.text + ")");
                else if (component) parts.Add(component.GetType().Name);
            }
            Log.Info("[MirrorIndicator] " + indent + transform.name + " scale " + transform.localScale + ": " + string.Join(", ", parts));
            foreach (Transform child in transform) LogHierarchy(child, indent + "  ");
        }
    }
}
