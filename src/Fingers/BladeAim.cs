/*
 * Draws an aiming preview for the local player: three guide lines, a ground circle where the aim
 * ends and a 6-unit ring around the player. It shows only while the player is alive, the Sukuna
 * technique reports ready, at least one finger is carried and no inventory, menu or dialog is
 * open. LateUpdate checks this every frame, builds the renderers on the first frame they are
 * wanted, then places them along the camera's forward direction.
 */
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.Fingers;

// 撃てる時に照準を見せる。3本の誘導線、着弾点の地面円、周囲の切断円。
public class BladeAim : MonoBehaviour
{
    private LineRenderer[] _lines;
    private LineRenderer _end;
    private LineRenderer _ring;
    private Material _mat;

    /// <summary>
    /// Creates a world-space child LineRenderer that uses the shared material from Build. It starts
    /// disabled, so nothing shows until LateUpdate turns it on.
    /// </summary>
    private LineRenderer Make(string n, int pts, float w, Color c, bool loop)
    {
        var go = new GameObject(n);
        go.transform.SetParent(transform, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true; lr.loop = loop; lr.positionCount = pts;
        lr.widthMultiplier = w; lr.material = _mat;
        lr.startColor = lr.endColor = c;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
        lr.enabled = false;
        return lr;
    }

    private void Build()
    {
        // _mat must exist before the Make calls below, because each renderer takes it.
        _mat = new Material(Shader.Find("Sprites/Default"));
        _lines = new LineRenderer[3];
        for (int i = 0; i < 3; i++)
            _lines[i] = Make("JJK_AimLine" + i, 2, 0.06f, new Color(1f, 1f, 1f, 0.45f), false);
        _end = Make("JJK_AimEnd", 24, 0.08f, new Color(1f, 0.35f, 0.3f, 0.7f), true);
        _ring = Make("JJK_CleaveRing", 40, 0.07f, new Color(1f, 1f, 1f, 0.35f), true);
    }

    /// <summary>
    /// Spaces the renderer's points evenly around a horizontal circle, so 24 points gives a
    /// 15-degree step. When ZoneSystem exists, each point's height is GroundUtil.Height plus 0.15,
    /// so callers pass y as 0.
    /// </summary>
    private static void Circle(LineRenderer lr, Vector3 c, float r)
    {
        int n = lr.positionCount;
        for (int i = 0; i < n; i++)
        {
            float a = (float)i / n * Mathf.PI * 2f;
            var p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
            if (ZoneSystem.instance) p.y = GroundUtil.Height(p) + 0.15f;
            lr.SetPosition(i, p);
        }
    }

    private void LateUpdate()
    {
        var p = Player.m_localPlayer;
        var cam = GameCamera.instance;
        bool want = p && cam && !p.IsDead() && SukunaTechnique.Ready(p, false) && FingerWorld.Carried(p) > 0
                    && !InventoryGui.IsVisible() && !Menu.IsVisible()
                    && !Npc.GojoDialog.IsOpen && !ItadoriDialog.IsOpen;
        // Building waits for the first wanted frame. Until then an unwanted frame returns before
        // the null arrays are touched.
        if (_lines == null) { if (!want) return; Build(); }
        foreach (var l in _lines) l.enabled = want;
        _end.enabled = want; _ring.enabled = want;
        if (!want) return;
        var dir = cam.transform.forward;
        var o = p.GetCenterPoint() + dir * 0.5f;
        // 3本は拡散する数刃。得物より少し下から出すと向きが読める。
        float[] spread = { 0f, -14f, 14f };
        for (int i = 0; i < 3; i++)
        {
            // Turns the camera direction about world up by 0, -14 and +14 degrees. Each line
            // starts 0.35 below the origin and ends 24 units out.
            var d = Quaternion.AngleAxis(spread[i], Vector3.up) * dir;
            _lines[i].SetPosition(0, o + Vector3.down * 0.35f);
            _lines[i].SetPosition(1, o + d * 24.0f);
        }
        var end = o + dir * 24.0f;
        // The 1.4-radius end circle sits on the ground below the point 24 units along the aim.
        Circle(_end, new Vector3(end.x, 0f, end.z), 1.4f);
        Circle(_ring, new Vector3(p.transform.position.x, 0f, p.transform.position.z), 6.0f);
    }
}
