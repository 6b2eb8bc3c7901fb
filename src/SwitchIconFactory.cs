/*
 * Builds a 64-pixel square icon sprite for a switch style by painting a transparent Color32 buffer
 * with rectangles, discs and thick lines, then uploading it to a point-filtered texture. Create
 * picks one style painter, and each painter layers shapes in call order, so later fills overwrite
 * earlier ones. Every shape goes through SetPixel, which clips to the canvas and flips rows. The
 * pixel buffer is the only shared state and lives for a single Create call.
 */
using UnityEngine;

namespace DoorSwitch;

// Draws each switch style's inventory icon entirely in code instead of loading pixel
// art from disk.
internal static class SwitchIconFactory
{
    /// <summary>
    /// Serves as the texture width, the height and the sprite's pixels-per-unit, and every
    /// hard-coded shape coordinate assumes a 0..63 canvas.
    /// </summary>
    private const int Size = 64;

    internal static Sprite Create(SwitchVisualStyle style)
    {
        Color32[] pixels = new Color32[Size * Size];
        // Every pixel starts fully transparent, so only the painted shapes show in the finished
        // icon.
        Color32 clear = new(0, 0, 0, 0);
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = clear;
        }

        switch (style)
        {
            case SwitchVisualStyle.Bookshelf:
                DrawBookshelf(pixels);
                break;
            case SwitchVisualStyle.IronButton:
                DrawIronButton(pixels);
                break;
            case SwitchVisualStyle.RuneSwitch:
                DrawRuneSwitch(pixels);
                break;
            // Catches WoodLever and any other enum value, so an unrecognised style still gets the
            // lever icon instead of a blank one.
            default:
                DrawWoodLever(pixels);
                break;
        }

        Texture2D texture = new(Size, Size, TextureFormat.RGBA32, false)
        {
            name = $"DoorSwitch_{style}_Icon",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };

        texture.SetPixels32(pixels);
        // Uploads the buffer without mipmaps and keeps the CPU copy readable.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);

        // The pivot sits at the centre, and pixels-per-unit equal to Size makes the sprite one
        // world unit square.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), Size);
        sprite.name = texture.name;
        return sprite;
    }

    private static void DrawWoodLever(Color32[] pixels)
    {
        Color32 outline = new(47, 29, 17, 255);
        Color32 baseFace = new(131, 76, 31, 255);
        Color32 baseHighlight = new(188, 116, 48, 255);
        Color32 pivot = new(48, 31, 18, 255);
        Color32 pivotHighlight = new(230, 165, 65, 255);
        Color32 lever = new(48, 31, 18, 255);
        Color32 leverHighlight = new(222, 153, 54, 255);
        Color32 knob = new(48, 31, 18, 255);
        Color32 knobHighlight = new(244, 183, 72, 255);

        // The plate goes first, then the lever stroke from (30,27) to (41,47), then the pivot disc
        // over its start and the knob just past its end, so both discs cover the stroke's round
        // caps.
        DrawPlate(pixels, outline, baseFace, baseHighlight);
        DrawLine(pixels, 30, 27, 41, 47, 7, lever);
        // Thickness 7 stamps radius 3 and thickness 4 stamps radius 2, so the lighter stroke
        // leaves a one-pixel dark rim along the lever.
        DrawLine(pixels, 30, 27, 41, 47, 4, leverHighlight);
        FillCircle(pixels, 30, 27, 8, pivot);
        FillCircle(pixels, 30, 27, 5, pivotHighlight);
        FillCircle(pixels, 42, 49, 7, knob);
        FillCircle(pixels, 42, 49, 4, knobHighlight);
    }

    private static void DrawIronButton(Color32[] pixels)
    {
        Color32 outline = new(25, 29, 32, 255);
        Color32 baseFace = new(91, 103, 112, 255);
        Color32 baseHighlight = new(153, 165, 171, 255);
        Color32 button = new(191, 35, 25, 255);
        Color32 buttonHighlight = new(239, 61, 37, 255);
        Color32 buttonGlint = new(255, 146, 100, 255);
        Color32 rivet = new(206, 213, 215, 255);

        DrawPlate(pixels, outline, baseFace, baseHighlight);
        // A radius-15 dark disc under the radius-12 button leaves a three-pixel rim, and the
        // smaller highlight and glint discs are offset from the button centre.
        FillCircle(pixels, 32, 31, 15, new Color32(35, 20, 18, 255));
        FillCircle(pixels, 32, 31, 12, button);
        FillCircle(pixels, 30, 34, 7, buttonHighlight);
        FillCircle(pixels, 28, 37, 3, buttonGlint);
        DrawRivets(pixels, rivet);
    }

    private static void DrawRuneSwitch(Color32[] pixels)
    {
        Color32 outline = new(28, 34, 37, 255);
        Color32 baseFace = new(75, 85, 89, 255);
        Color32 baseHighlight = new(130, 141, 145, 255);
        Color32 runeCore = new(7, 91, 119, 255);
        Color32 runeGlow = new(46, 224, 255, 255);

        DrawPlate(pixels, outline, baseFace, baseHighlight);
        // All three dark strokes are drawn before any glow stroke, so where the strokes meet at
        // (32,33) no dark stamp covers the glow.
        DrawLine(pixels, 29, 17, 35, 48, 8, runeCore);
        DrawLine(pixels, 32, 33, 45, 44, 8, runeCore);
        DrawLine(pixels, 32, 33, 43, 22, 8, runeCore);
        DrawLine(pixels, 29, 17, 35, 48, 4, runeGlow);
        DrawLine(pixels, 32, 33, 45, 44, 4, runeGlow);
        DrawLine(pixels, 32, 33, 43, 22, 4, runeGlow);
    }

    private static void DrawBookshelf(Color32[] pixels)
    {
        Color32 outline = new(48, 24, 10, 255);
        Color32 wood = new(126, 67, 24, 255);
        Color32 shadow = new(74, 36, 14, 255);

        // Draws its own frame instead of DrawPlate: an outline, a shadowed back, side posts, top
        // and bottom bands and two shelves at rows 22-26 and 38-42, with books filling the gaps.
        FillRect(pixels, 8, 4, 55, 59, outline);
        FillRect(pixels, 12, 8, 51, 55, shadow);
        FillRect(pixels, 8, 4, 13, 59, wood);
        FillRect(pixels, 50, 4, 55, 59, wood);
        FillRect(pixels, 8, 4, 55, 9, new Color32(169, 96, 35, 255));
        FillRect(pixels, 8, 54, 55, 59, wood);
        FillRect(pixels, 12, 22, 51, 26, wood);
        FillRect(pixels, 12, 38, 51, 42, wood);

        FillRect(pixels, 15, 10, 20, 21, new Color32(42, 83, 116, 255));
        FillRect(pixels, 21, 11, 26, 21, new Color32(145, 91, 25, 255));
        FillRect(pixels, 27, 10, 34, 21, new Color32(45, 101, 56, 255));
        FillRect(pixels, 37, 9, 44, 21, new Color32(179, 45, 30, 255));
        FillRect(pixels, 45, 11, 49, 21, new Color32(42, 83, 116, 255));

        FillRect(pixels, 15, 27, 21, 37, new Color32(145, 91, 25, 255));
        FillRect(pixels, 22, 26, 28, 37, new Color32(42, 83, 116, 255));
        FillRect(pixels, 31, 25, 38, 37, new Color32(210, 51, 31, 255));
        FillRect(pixels, 39, 27, 48, 37, new Color32(45, 101, 56, 255));
        // Painted after the shelf, so it overlaps the shelf rows 38-39 and stays on top.
        FillRect(pixels, 32, 34, 37, 39, new Color32(246, 133, 55, 255));

        FillRect(pixels, 15, 43, 20, 53, new Color32(45, 101, 56, 255));
        FillRect(pixels, 21, 42, 27, 53, new Color32(42, 83, 116, 255));
        FillRect(pixels, 28, 44, 36, 53, new Color32(179, 45, 30, 255));
        FillRect(pixels, 37, 42, 43, 53, new Color32(145, 91, 25, 255));
        FillRect(pixels, 44, 43, 49, 53, new Color32(42, 83, 116, 255));
    }

    private static void DrawPlate(Color32[] pixels, Color32 border, Color32 face, Color32 highlight)
    {
        // The face is inset 4 pixels from the border, and the highlight forms a bar along the top
        // and a strip down the left.
        FillRect(pixels, 10, 6, 53, 57, border);
        FillRect(pixels, 14, 10, 49, 53, face);
        FillRect(pixels, 16, 12, 47, 15, highlight);
        FillRect(pixels, 16, 16, 19, 50, highlight);
    }

    private static void DrawRivets(Color32[] pixels, Color32 color)
    {
        // Places one small disc near each corner of the plate face.
        FillCircle(pixels, 18, 15, 2, color);
        FillCircle(pixels, 46, 15, 2, color);
        FillCircle(pixels, 18, 49, 2, color);
        FillCircle(pixels, 46, 49, 2, color);
    }

    // Bresenham line walk that stamps a solid disc at each point. Disc stamping overlaps
    // neighbouring stamps, so the result is a continuous stroke with round caps rather
    // than a dotted one.
    private static void DrawLine(Color32[] pixels, int x0, int y0, int x1, int y1, int thickness, Color32 color)
    {
        // With dy negative and error = dx + dy, a single error term drives both axes. For (29,17)
        // to (35,48), dx=6 and dy=-31, so y steps every iteration and x steps only when doubled
        // error reaches dy.
        int dx = Mathf.Abs(x1 - x0);
        int sx = x0 < x1 ? 1 : -1;
        int dy = -Mathf.Abs(y1 - y0);
        int sy = y0 < y1 ? 1 : -1;
        int error = dx + dy;

        while (true)
        {
            // Integer division means thicknesses 6 and 7 both give radius 3, and thickness 1
            // stamps a single pixel.
            FillCircle(pixels, x0, y0, thickness / 2, color);
            // Bresenham always lands exactly on the endpoint, and that is the only way out of the
            // loop.
            if (x0 == x1 && y0 == y1)
            {
                break;
            }

            int doubled = 2 * error;
            if (doubled >= dy)
            {
                error += dy;
                x0 += sx;
            }

            if (doubled <= dx)
            {
                error += dx;
                y0 += sy;
            }
        }
    }

    private static void FillCircle(Color32[] pixels, int centerX, int centerY, int radius, Color32 color)
    {
        // Scans the inclusive bounding box and keeps points with dx²+dy² <= r². Radius 0 sets only
        // the centre, and a negative radius sets nothing.
        int radiusSquared = radius * radius;
        for (int y = centerY - radius; y <= centerY + radius; y++)
        {
            for (int x = centerX - radius; x <= centerX + radius; x++)
            {
                int dx = x - centerX;
                int dy = y - centerY;
                if (dx * dx + dy * dy <= radiusSquared)
                {
                    SetPixel(pixels, x, y, color);
                }
            }
        }
    }

    /// <summary>
    /// Bounds are inclusive, so (8,4)-(55,59) covers 48×56 pixels, and nothing is drawn when min
    /// exceeds max.
    /// </summary>
    private static void FillRect(Color32[] pixels, int minX, int minY, int maxX, int maxY, Color32 color)
    {
        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                SetPixel(pixels, x, y, color);
            }
        }
    }

    private static void SetPixel(Color32[] pixels, int x, int y, Color32 color)
    {
        // Off-canvas points are dropped, so shapes may extend past the edges without indexing
        // outside the array.
        if (x < 0 || x >= Size || y < 0 || y >= Size)
        {
            return;
        }

        // The shapes are laid out with y growing downward, while SetPixels32 reads rows from the
        // bottom up, so the row is flipped and y 0 is the top row of the icon.
        pixels[(Size - 1 - y) * Size + x] = color;
    }
}
