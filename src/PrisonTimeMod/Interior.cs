/*
 * Builds invisible box colliders and three point lights under a loaded model's transform to give
 * the block its walls, cell bars and fixed fittings. Build creates them, and Update switches the
 * centre cell model and its own colliders off while Cell.Built is true and on otherwise. Build
 * calls Update at its end, so the state is synced at once. Reset only drops the stored references.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace PrisonTimeMod
{
    internal static class Interior
    {
        private static Transform _center;
        private static GameObject _centerCols;
        private static readonly List<Light> _lights = new List<Light>();

        /// <summary>
        /// Local z positions (Bars, Back, Front) and an x limit (Side) reused by the Box calls
        /// below.
        /// </summary>
        const float Bars = 15.95f, Back = 19.5f, Front = 11.25f, Side = 19.75f;

        public static void Build(GameObject model)
        {
            if (model == null) return;
            var inside = model.transform;
            _center = Find(inside, "CenterCell");

            var host = new GameObject("pt_InteriorWalls");
            // With worldPositionStays false, the child keeps local coordinates, so every box below
            // is in the model's local space.
            host.transform.SetParent(inside, false);

            // Front wall, with a gap for the door below the lintel.
            Box(host, -19.95f, -6.85f, 0, 5.5f, 10.95f, Front);
            Box(host, -5.15f, 19.95f, 0, 5.5f, 10.95f, Front);
            // The door gap runs from x -6.85 to -5.15, and the lintel box starts 2.6 up.
            Box(host, -6.85f, -5.15f, 2.6f, 5.5f, 10.95f, Front);
            // Solid sides and back.
            Box(host, -19.95f, 19.95f, 0, 5.5f, Back, 19.75f);
            Box(host, -19.95f, -Side, 0, 5.5f, 10.95f, Side);
            Box(host, Side, 19.95f, 0, 5.5f, 10.95f, Side);

            // Cells either side of the centre one, with bars on each divider.
            for (var i = -5; i <= 5; i++)
            {
                if (i == 0) continue;
                // Skipping i = 0 leaves ten cells, 3.6 apart. Each gets a bar strip 3.2 wide and
                // 0.12 deep at Bars.
                var c = i * 3.6f;
                Box(host, c - 1.6f, c + 1.6f, 0, 2.9f, Bars - 0.06f, Bars + 0.06f);
                foreach (var s in new[] { -1f, 1f })
                {
                    // For i = 1 (c = 3.6), the dividers fall at 1.8 and 5.4. The one at 1.8 is
                    // skipped because the centre cell's own colliders supply it.
                    var x = c + s * 1.8f;
                    if (Mathf.Abs(x) < 1.81f) continue; // that is the cell
                    Box(host, x - 0.1f, x + 0.1f, 0, 2.9f, Bars, Back);
                }
            }

            Box(host, -4.45f, -1.95f, 0, 1.1f, 11.4f, 12.2f);
            Box(host, -6.86f, -6.78f, 0, 2.45f, Front, 12.95f);
            // Four low boxes 2.2 wide and 0.78 high, centred at x 5, 8.6, 12.2 and 15.8.
            for (var b = 0; b < 4; b++)
            {
                var x = 5f + b * 3.6f;
                Box(host, x - 1.1f, x + 1.1f, 0, 0.78f, 12.35f, 13.15f);
            }

            // Kept on its own object so Update can switch these colliders together with the centre
            // cell model.
            _centerCols = new GameObject("pt_CenterCellWalls");
            _centerCols.transform.SetParent(inside, false);
            Box(_centerCols, -1.6f, 1.6f, 0, 2.9f, Bars - 0.06f, Bars + 0.06f);
            Box(_centerCols, -1.8f, -1.6f, 0, 2.9f, Bars, Back);
            Box(_centerCols, 1.6f, 1.8f, 0, 2.9f, Bars, Back);

            _lights.Clear();
            foreach (var x in new[] { -13f, 0f, 13f })
            {
                var go = new GameObject("pt_BlockLight");
                go.transform.SetParent(inside, false);
                go.transform.localPosition = new Vector3(x, 4.9f, 13.6f);
                var l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.range = 13f;
                l.intensity = 1.6f;
                l.color = new Color(1f, 0.97f, 0.9f);
                l.shadows = LightShadows.None;
                _lights.Add(l);
            }

            // Applies the current Cell.Built state right away.
            Update();
        }

        private static Transform Find(Transform t, string name)
        {
            // Depth-first search that includes the root itself, returns the first match, and gives
            // null when there is none.
            if (t.name == name) return t;
            for (var i = 0; i < t.childCount; i++)
            {
                var f = Find(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        private static void Box(GameObject host, float x0, float x1, float y0, float y1, float z0, float z1)
        {
            var b = host.AddComponent<BoxCollider>();
            b.center = new Vector3((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2);
            // Uses midpoints and absolute differences, so the order of the corners does not
            // matter. For example, x from -1.6 to 1.6 gives centre 0 and width 3.2.
            b.size = new Vector3(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0), Mathf.Abs(z1 - z0));
        }

        public static void Update()
        {
            var cut = Cell.Built;
            // SetActive is called only when the active state is wrong, that is, when activeSelf
            // equals cut.
            if (_center != null && _center.gameObject.activeSelf == cut) _center.gameObject.SetActive(!cut);
            if (_centerCols != null && _centerCols.activeSelf == cut) _centerCols.SetActive(!cut);
        }

        public static void Reset()
        {
            // Drops references without destroying the created objects.
            _center = null;
            _centerCols = null;
            _lights.Clear();
        }
    }
}
