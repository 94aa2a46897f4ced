/*
 * Three short-lived visual components: a wobbling line between two points, a fixed arc of line
 * around an origin, and a point light. Each is added to a GameObject and needs Initialize called
 * before its first Update. Initialize creates the LineRenderer or Light and sets _duration, and
 * while _duration is still zero the first Update destroys the object. Every frame each adds
 * Time.deltaTime to _age, fades linearly by 1 − age/duration, and destroys its own GameObject once
 * _age reaches _duration.
 */
using RoR2;
using UnityEngine;

namespace BondrewdMod.States
{
    // ═══════════════════════════════════════════════════════════════════
    //  Sparagmos beam — wobbling LineRenderer that fades over its lifetime.
    // ═══════════════════════════════════════════════════════════════════

    internal sealed class TemporaryBeamBehaviour : MonoBehaviour
    {
        LineRenderer _lr;
        float        _duration, _age, _baseWidth;
        Vector3      _start, _end;
        Color        _startCol, _endCol;
        float        _amp, _phase;

        public void Initialize(Vector3 start, Vector3 end,
            Color startCol, Color endCol,
            float width, float duration, float amp, float phase)
        {
            _start   = start;   _end   = end;
            _startCol = startCol; _endCol = endCol;
            _baseWidth = width; _duration = duration;
            _amp = amp;       _phase = phase;

            _lr = gameObject.AddComponent<LineRenderer>();
            BondrewdVfx.SetupBeamMaterial(_lr);
            // UpdatePositions reads positionCount back, so changing it here changes the wobble's
            // resolution, and it must stay at least two.
            _lr.positionCount = 16;
            _lr.numCapVertices = 4;
            _lr.useWorldSpace = true;
            UpdatePositions(0f);
        }

        void Update()
        {
            _age += Time.deltaTime;
            if (_age >= _duration) { Destroy(gameObject); return; }
            // t runs from 0 to just under 1; for example, a 0.5 s beam at age 0.25 gets t = 0.5.
            UpdatePositions(_age / _duration);
        }

        void UpdatePositions(float t)
        {
            if (_lr == null) return;
            // At t = 0.5 the start width and both alphas are halved, and the end width is always
            // 45% of the start width, so the beam tapers toward _end.
            float fade = 1f - t;
            _lr.startWidth = _baseWidth * fade;
            _lr.endWidth   = _baseWidth * 0.45f * fade;

            Color c0 = _startCol; c0.a *= fade;
            Color c1 = _endCol;   c1.a *= fade;
            _lr.startColor = c0;
            _lr.endColor   = c1;

            Vector3 dir = _end - _start;
            Vector3 perp = Vector3.Cross(dir.normalized, Vector3.up);
            // When the beam is within about 5.7° of vertical, its cross product with up is too
            // short to normalise reliably, so world right is used instead.
            if (perp.sqrMagnitude < 0.01f)
                perp = Vector3.Cross(dir.normalized, Vector3.right);
            perp.Normalize();
            // perp2 is at right angles to both the beam and perp, so the two waves below push the
            // line in two independent directions.
            Vector3 perp2 = Vector3.Cross(dir.normalized, perp);

            int n = _lr.positionCount;
            for (int i = 0; i < n; i++)
            {
                // Dividing by n - 1 needs at least two points. With 16 points, along steps by 1/15
                // from 0 to 1.
                float along = (float)i / (n - 1);
                // sin(along·π) is zero at both ends, which keeps the endpoints fixed on _start and
                // _end. The wobble also shrinks to half by the end of the lifetime.
                float taper = Mathf.Sin(along * Mathf.PI) * (1f - t * 0.5f);
                float wave1 = Mathf.Sin(along * 9f + Time.time * 18f + _phase) * _amp * taper;
                // The second wave has half the amplitude and a different spatial frequency, and it
                // runs the opposite way in time, so the two waves do not move in step. _phase
                // offsets both, so beams spawned together still differ.
                float wave2 = Mathf.Cos(along * 7f - Time.time * 14f + _phase) * (_amp * 0.5f) * taper;
                Vector3 pos = Vector3.Lerp(_start, _end, along) + perp * wave1 + perp2 * wave2;
                _lr.SetPosition(i, pos);
            }
        }
    }

    // ═══════════════════════════════════════════════════════════════════
    //  Arc — curved LineRenderer around an origin that fades out.
    // ═══════════════════════════════════════════════════════════════════

    internal sealed class TemporaryArcBehaviour : MonoBehaviour
    {
        LineRenderer _lr;
        float _duration, _age;
        Color _color;

        public void Initialize(Vector3 origin, Vector3 forward, Vector3 up,
            float radius, Color color, float duration, int index)
        {
            _color = color;
            _duration = duration;
            _lr = gameObject.AddComponent<LineRenderer>();
            BondrewdVfx.SetupBeamMaterial(_lr);
            _lr.useWorldSpace = true;
            _lr.positionCount = 14;
            _lr.startWidth = 0.24f;
            _lr.endWidth = 0.06f;

            // side is perpendicular to up and forward, and it shifts arcs of different index apart
            // sideways.
            Vector3 side = Vector3.Cross(up, forward).normalized;
            // Each arc sweeps 144° around up and is turned 12° per index. Index 1 sweeps −60° to
            // 84° at 0.97 of radius and is offset 0.15 along side; index 0 sweeps −72° to 72° at
            // 0.85 of radius.
            float start = -72f + index * 12f;
            float end = 72f + index * 12f;
            // Points are placed only here; Update fades only colour and width, so the arc stays
            // where it was drawn even if the origin moves.
            for (int i = 0; i < _lr.positionCount; i++)
            {
                float f = (float)i / (_lr.positionCount - 1);
                Vector3 dir = Quaternion.AngleAxis(Mathf.Lerp(start, end, f), up) * forward;
                Vector3 pos = origin + dir * (radius * (0.85f + 0.12f * Mathf.Abs(index)))
                              + side * (index * 0.15f);
                _lr.SetPosition(i, pos);
            }
        }

        void Update()
        {
            _age += Time.deltaTime;
            if (_age >= _duration) { Destroy(gameObject); return; }
            if (_lr != null)
            {
                float f = 1f - (_age / _duration);
                Color c = _color;
                c.a *= f;
                _lr.startColor = c;
                _lr.endColor = c;
                _lr.startWidth = 0.24f * f;
                _lr.endWidth = 0.06f * f;
            }
        }
    }

    internal sealed class TemporaryLightFlash : MonoBehaviour
    {
        Light _light;
        float _startIntensity, _duration, _age;

        public void Initialize(Color color, float intensity, float range, float duration)
        {
            _startIntensity = intensity;
            _duration = duration;
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = color;
            _light.intensity = intensity;
            _light.range = range;
        }

        void Update()
        {
            _age += Time.deltaTime;
            if (_age >= _duration) { Destroy(gameObject); return; }
            if (_light != null)
                _light.intensity = _startIntensity * (1f - _age / _duration);
        }
    }
}
