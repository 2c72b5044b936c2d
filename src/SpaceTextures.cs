using System;
using System.Threading;
using UnityEngine;
using UE = UnityEngine;

namespace CocoaBoss {
/// <summary>
/// World textures, all generated procedurally (value-noise fBm): the deep-space
/// sky with stars, nebulae and a hazy Milky-Way band; a procedural Earth albedo
/// (ocean/land, ice caps); a cloud layer; and planet-shadow/halo billboard
/// textures.
/// </summary>
static class SpaceTextures {
    const int SkyW = 1024, SkyH = 512;
    const int EarthW = 512, EarthH = 256;
    /// <summary>
    /// N is the side length of the square shadow and halo billboards.
    /// </summary>
    const int N = 128;

    static readonly object gate = new object();
    static UE.Color32[] skyPx, earthPx, cloudPx, shadePx, haloPx;
    /// <summary>
    /// `ready` is volatile so the main thread's unlocked read sees the worker's write only after
    /// the pixel arrays it guards.
    /// </summary>
    static volatile bool ready;
    static bool started;

    static UE.Texture2D sky, earth, clouds, shade, halo;

    /// <summary>Kicks the worker thread off at boot. Returns immediately;
    /// everything below is safe to call before or without it.</summary>
    public static void Prepare() {
        // Only meant for the main thread at boot; `started` is neither volatile nor locked.
        if (started) return;
        started = true;
        ThreadPool.QueueUserWorkItem(_ => {
            // Generate runs under the same lock EnsurePixels takes, so the main thread waits for
            // an unfinished run instead of starting its own. If it throws, ready stays false and
            // the next getter tries again on the main thread.
            try { lock (gate) Generate(); ready = true; }
            catch (Exception e) { Log.Warning("Space textures failed: " + e.Message); }
        });
    }

    // Generate() may run on the background thread; the main thread never builds on unwritten pixel scratch.
    static void EnsurePixels() {
        // This fast path skips the lock once generation has finished.
        if (ready) return;
        // The second check stops a double generate when the worker finished while this thread
        // waited on the lock.
        lock (gate) { if (!ready) { Generate(); ready = true; } }
    }

    static UE.Texture2D Make(UE.Color32[] px, int w, int h, UE.TextureWrapMode wrap) {
        // Texture creation and upload must happen on the main thread, so this only runs from the
        // getters.
        var t = new UE.Texture2D(w, h, UE.TextureFormat.RGBA32, mipChain: true);
        t.wrapMode = wrap; t.filterMode = UE.FilterMode.Trilinear; t.anisoLevel = 4;
        t.SetPixels32(px); t.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        return t;
    }
    /// <summary>
    /// Horizontal repeat joins the panorama seam at longitude 0/360; vertical clamp stops pole
    /// pixels bleeding across the top and bottom.
    /// </summary>
    public static UE.Texture2D Sky    { get { if (!sky)    { EnsurePixels(); sky    = Make(skyPx,    SkyW, SkyH, UE.TextureWrapMode.Repeat); sky.wrapModeV = UE.TextureWrapMode.Clamp; } return sky; } }
    public static UE.Texture2D Earth  { get { if (!earth)  { EnsurePixels(); earth  = Make(earthPx,  EarthW, EarthH, UE.TextureWrapMode.Repeat); earth.wrapModeV = UE.TextureWrapMode.Clamp; } return earth; } }
    public static UE.Texture2D Clouds { get { if (!clouds) { EnsurePixels(); clouds = Make(cloudPx, EarthW, EarthH, UE.TextureWrapMode.Repeat); clouds.wrapModeV = UE.TextureWrapMode.Clamp; } return clouds; } }
    /// <summary>
    /// The billboards clamp so the transparent edge doesn't wrap.
    /// </summary>
    public static UE.Texture2D Shade  { get { if (!shade)  { EnsurePixels(); shade  = Make(shadePx, N, N, UE.TextureWrapMode.Clamp); } return shade; } }
    public static UE.Texture2D Halo   { get { if (!halo)   { EnsurePixels(); halo   = Make(haloPx,  N, N, UE.TextureWrapMode.Clamp); } return halo; } }

    // --------------------------------------------------------------------
    // Value noise: 3-D lattice hash + trilinear interpolation + fBm.
    // Deterministic (no Random state).
    static float Hash(int x, int y, int z, int seed) {
        // Int multiply overflow wraps in the default unchecked context, and the hash relies on it.
        int h = x * 374761393 + y * 668265263 + z * 1274126177 + seed * 1442695041;
        h = (h ^ (h >> 13)) * 1274126177;
        // The sign bit is masked, so the result falls in [0, 1).
        return ((h ^ (h >> 16)) & 0x7fffffff) / 2147483648f;
    }
    static float Noise(float x, float y, float z, int seed) {
        // Math.Floor, not a cast, so negative coordinates round down and the lattice stays
        // continuous across zero.
        int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y), iz = (int)Math.Floor(z);
        float fx = x - ix, fy = y - iy, fz = z - iz;
        // The smoothstep weights give continuous slopes at cell borders.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy); fz = fz * fz * (3 - 2 * fz);
        float L(float a, float b, float t) => a + (b - a) * t;
        float c00 = L(Hash(ix, iy, iz, seed), Hash(ix+1, iy, iz, seed), fx);
        float c10 = L(Hash(ix, iy+1, iz, seed), Hash(ix+1, iy+1, iz, seed), fx);
        float c01 = L(Hash(ix, iy, iz+1, seed), Hash(ix+1, iy, iz+1, seed), fx);
        float c11 = L(Hash(ix, iy+1, iz+1, seed), Hash(ix+1, iy+1, iz+1, seed), fx);
        return L(L(c00, c10, fy), L(c01, c11, fy), fz);
    }
    static float Fbm(float x, float y, float z, int oct, int seed) {
        float sum = 0f, amp = 0.5f, norm = 0f, freq = 1f;
        // Each octave uses its own seed, and the 2.03 lacunarity keeps the lattices from lining
        // up. Dividing by norm keeps fBm in [0, 1).
        for (int o = 0; o < oct; o++) { sum += amp * Noise(x * freq, y * freq, z * freq, seed + o * 31); norm += amp; amp *= 0.5f; freq *= 2.03f; }
        return sum / norm;
    }
    /// <summary>
    /// Here a may exceed b, giving a falling curve; a equal to b divides by zero.
    /// </summary>
    static float Smooth(float a, float b, float x) { float t = Math.Max(0f, Math.Min(1f, (x - a) / (b - a))); return t * t * (3 - 2 * t); }
    static byte B(float v) => (byte)Math.Max(0, Math.Min(255, (int)(v * 255f)));
    // Equirectangular pixel <-> unit sphere (y up).
    static void Dir(int x, int y, int w, int h, out float dx, out float dy, out float dz) {
        // Pixel centres (+0.5) keep the rows off the exact poles. Row 0 is the +y pole.
        double th = (y + 0.5) / h * Math.PI, ph = (x + 0.5) / w * Math.PI * 2;
        dx = (float)(Math.Sin(th) * Math.Cos(ph));
        dy = (float)(Math.Cos(th));
        dz = (float)(Math.Sin(th) * Math.Sin(ph));
    }

    // ------------------------------------------------------------------
    // Generation. Note: generation touches no UnityEngine objects, only arrays,
    // so it's safe on a worker thread.
    static void Generate() {
        GenerateSky();
        GenerateEarth();
        GenerateBillboards();
    }

    // ------------------------------------------------------------------
    // Sky: near-black background, a hazy Milky-Way band and a star field.
    static void GenerateSky() {
        var px = new UE.Color32[SkyW * SkyH];
        // The Milky-Way plane normal.
        float nx = 0.32f, ny = 0.82f, nz = 0.47f; {
            float L = (float)Math.Sqrt(nx*nx + ny*ny + nz*nz); nx /= L; ny /= L; nz /= L;
        }
        // e is perpendicular to the plane normal and points toward the galactic core; `along`
        // peaks at 1 there.
        float ex = nz, ey = 0f, ez = -nx, eL = (float)Math.Sqrt(ex*ex + ez*ez); ex /= eL; ez /= eL;

        for (int y = 0; y < SkyH; y++) {
            for (int x = 0; x < SkyW; x++) {
                Dir(x, y, SkyW, SkyH, out float dx, out float dy, out float dz);
                // Background.
                float r = 0.008f, g = 0.011f, b = 0.028f;
                // The Milky-Way band: Gaussian falloff off the galactic plane...
                float dUp = dx*nx + dy*ny + dz*nz;
                // Gaussian with a width of 0.2: at dUp = 0.2 the band is e⁻¹ ≈ 0.37. Below 0.015
                // the noise work is skipped.
                float band = (float)Math.Exp(-(dUp / 0.200f) * (dUp / 0.200f));
                if (band > 0.015f) {
                    // ...modulated by two octaves of noise: star clouds and cold rifts.
                    float along = (float)Math.Exp(-(1 - (dx*ex + dy*ey + dz*ez)) * 2.6f);
                    float density = Fbm(dx * 3.4f + 7f, dy * 3.4f, dz * 3.4f, 5, 3);
                    float rift = Fbm(dx * 7f, dy * 7f + 3f, dz * 7f, 4, 9);
                    // The dark dust lane is narrower (0.06) than the band, so rifts hug the
                    // midplane.
                    float dust = Smooth(0.470f, 0.680f, rift) * (float)Math.Exp(-(dUp / 0.060f) * (dUp / 0.060f));
                    float glow = band * (0.12f + 0.75f * density * density) * (0.55f + 1.1f * along) * (1f - 0.8f * dust);
                    float core = along;                                  // galactic core side is brighter
                    r += glow * (0.55f + 0.45f * core);
                    g += glow * (0.60f + 0.25f * core);
                    b += glow * (0.90f - 0.30f * core);
                    // Faint magenta nebulosity in the band.
                    float neb = Fbm(dx * 5f + 11f, dy * 5f, dz * 5f - 4f, 4, 21);
                    float nebula = Smooth(0.600f, 0.780f, neb) * band * 0.35f;
                    r += nebula * 0.9f; g += nebula * 0.35f; b += nebula * 0.7f;
                }
                px[y * SkyW + x] = new UE.Color32(B(r), B(g), B(b), 255);
            }
        }
        // 9000 stars scattered over the sphere and added onto the canvas.
        var rng = new System.Random(77);
        for (int i = 0; i < 9000; i++) {
            // z uniform in [-1, 1] with a uniform angle gives points spread evenly over the
            // sphere.
            double z = rng.NextDouble() * 2 - 1, ph = rng.NextDouble() * Math.PI * 2;
            double rr = Math.Sqrt(1 - z * z);
            float sx = (float)(rr * Math.Cos(ph)), sy = (float)z, sz = (float)(rr * Math.Sin(ph));
            // Odd-indexed stars lean towards the galactic plane.
            if (i % 2 == 1 && Math.Abs(sx * nx + sy * ny + sz * nz) > 0.25f && rng.NextDouble() < 0.7) continue;
            // Clamped because float rounding can push sy past ±1, which makes Acos return NaN.
            double theta = Math.Acos(Math.Max(-1.0, Math.Min(1.0, sy)));
            double phi = Math.Atan2(sz, sx); if (phi < 0) phi += Math.PI * 2;
            // The modulo folds phi = 2π back onto column 0.
            int cx = (int)(phi / (Math.PI * 2) * SkyW) % SkyW;
            int cy = Math.Min(SkyH - 1, (int)(theta / Math.PI * SkyH));
            // Raising to the 3.2 power skews brightness low: the mean is about 0.31.
            float mag = (float)Math.Pow(rng.NextDouble(), 3.2) * 0.9f + 0.1f;          // one bright star, a field of faint ones
            // Star hue: ice-blue, near-white or warm amber.
            double cr = rng.NextDouble();
            float sr = cr < 0.2 ? 0.75f : (cr < 0.75 ? 1.00f : 1.00f);
            float sg = cr < 0.2 ? 0.85f : (cr < 0.75 ? 0.97f : 0.82f);
            float sb = cr < 0.2 ? 1.00f : (cr < 0.75 ? 0.95f : 0.62f);
            // Columns wrap around the seam; rows past the poles are dropped. Adding onto the
            // existing pixel brightens stars that overlap.
            void Add(int xx, int yy, float gain) { xx = ((xx % SkyW) + SkyW) % SkyW; if (yy < 0 || yy >= SkyH) return;
                var o = px[yy * SkyW + xx]; px[yy * SkyW + xx] = new UE.Color32(B(o.r / 255f + sr * gain), B(o.g / 255f + sg * gain), B(o.b / 255f + sb * gain), 255); }
            Add(cx, cy, mag);
            // Stars brighter than 0.55 get a 4-pixel cross glow, (mag-0.5) × 0.6 strong, at most
            // 0.3.
            if (mag > 0.55f) { float h = (mag - 0.5f) * 0.6f; Add(cx + 1, cy, h); Add(cx - 1, cy, h); Add(cx, cy + 1, h); Add(cx, cy - 1, h); }
        }
        skyPx = px;
    }

    // ------------------------------------------------------------------
    // The Earth albedo (+ cloud layer), generated together so both come from
    // one pass. Ice caps cover both poles.
    static void GenerateEarth() {
        var albedo = new UE.Color32[EarthW * EarthH];
        var cloud = new UE.Color32[EarthW * EarthH];
        for (int y = 0; y < EarthH; y++) {
            for (int x = 0; x < EarthW; x++) {
                Dir(x, y, EarthW, EarthH, out float dx, out float dy, out float dz);
                float lat = Math.Abs(dy);
                float continent = Fbm(dx * 1.9f + 3f, dy * 1.9f, dz * 1.9f, 6, 11) + 0.1f * (Fbm(dx * 6f, dy * 6f, dz * 6f, 3, 17) - 0.5f);
                float r, g, b;
                if (continent < 0.53f) {                                // ocean: deep blue
                    // The falling edge darkens the ocean to its deepest at 0.41 and below, so
                    // shallows sit near coasts.
                    float d = Smooth(0.53f, 0.53f - 0.12f, continent);
                    r = 0.020f + (1f - d) * 0.06f; g = 0.100f + (1f - d) * 0.22f; b = 0.300f + (1f - d) * 0.25f;
                } else {                                                // land: dull grey-green
                    float tone = Fbm(dx * 3f + 9f, dy * 3f, dz * 3f, 4, 29);
                    // Deserts need a low tone and mid latitudes; the last factor keeps them off
                    // the equator band.
                    float desert = Smooth(0.5f, 0.38f, tone) * Smooth(0.6f, 0.25f, lat) * Smooth(0.05f, 0.18f, lat);
                    float rock = Smooth(0.66f, 0.76f, continent);       // high ground greys out
                    r = 0.16f + 0.10f * tone; g = 0.32f + 0.12f * tone; b = 0.12f;
                    r += (0.70f - r) * desert; g += (0.58f - g) * desert; b += (0.38f - b) * desert;  // arid, desaturated
                    r += (0.42f - r) * rock; g += (0.38f - g) * rock; b += (0.33f - b) * rock;
                }
                // Ice caps with jittered, billowy latitude boundaries.
                float ice = Smooth(0.780f, 0.860f, lat + (Fbm(dx * 5f, dy * 5f, dz * 5f, 3, 41) - 0.5f) * 0.12f);
                r += (0.95f - r) * ice; g += (0.97f - g) * ice; b += (1.00f - b) * ice;
                albedo[y * EarthW + x] = new UE.Color32(B(r), B(g), B(b), 255);

                // Cloud layer (its own field, offset from the continents so cloud
                // banks don't simply trace coastlines).
                float cf = Fbm(dx * 3.6f + 21f + dy * 1.4f, dy * 6.5f, dz * 3.6f - dy * 1.4f, 6, 53);
                float cl = Smooth(0.500f, 0.740f, cf) * (0.85f + 0.15f * lat);
                // RGB stays white and only alpha carries cloud cover, at most 0.92.
                cloud[y * EarthW + x] = new UE.Color32(255, 255, 255, B(cl * 0.92f));
            }
        }
        earthPx = albedo; cloudPx = cloud;
    }

    // ------------------------------------------------------------------
    // Billboards. The shade is an alpha gradient darkest on the side facing
    // away from the light; the halo is a thin glowing rim just past the limb.
    static void GenerateBillboards() {
        var shade = new UE.Color32[N * N];
        var halo = new UE.Color32[N * N];
        // Light direction, normalised.
        float wx = -0.62f, wy = 0.38f, wz = 0.68f; {
            float L = (float)Math.Sqrt(wx*wx + wy*wy + wz*wz); wx /= L; wy /= L; wz /= L;
        }
        for (int y = 0; y < N; y++) {
            for (int x = 0; x < N; x++) {
                // u and v map pixel centres onto [-1, 1], so rr = 1 is the disc's limb.
                float u = (x + 0.5f) / N * 2f - 1f, v = (y + 0.5f) / N * 2f - 1f;
                float rr = (float)Math.Sqrt(u * u + v * v);
                // Shade: dark where it faces away from the light, fading out at the limb.
                if (rr <= 1f) {
                    // s is the z component on the unit hemisphere, making (u, v, s) the surface
                    // normal.
                    float s = (float)Math.Sqrt(Math.Max(0f, 1f - rr * rr));
                    float lit = u * wx + v * wy + s * wz;                     // -1 = against the light
                    float shadow = Smooth(0.12f, -0.30f, lit) * 0.93f;
                    float sphereMask = (float)Math.Pow(rr, 6) * 0.45f;        // panel-local interior darkening floor
                    // The final smoothstep fades alpha to zero from rr 0.985 to 1, softening the
                    // disc edge.
                    float a = Math.Max(shadow, sphereMask) * Smooth(1f, 0.985f, rr);
                    shade[y * N + x] = new UE.Color32(2, 3, 8, B(a));
                } else shade[y * N + x] = new UE.Color32(0, 0, 0, 0);
                // Halo: a soft shell inside the horizon, then a narrow falloff past it.
                float rrHalo = rr * 1.22f;
                float h = rrHalo < 1f ? Smooth(0.85f, 1f, rrHalo) * 0.6f
                                     : (float)Math.Exp(-((rrHalo - 1f) / 0.07f) * ((rrHalo - 1f) / 0.07f));
                halo[y * N + x] = new UE.Color32(255, 255, 255, B(h));
            }
        }
        // The arrays are published before Generate returns, so `ready` is set only after all five
        // exist.
        shadePx = shade; haloPx = halo;
    }
}
}
