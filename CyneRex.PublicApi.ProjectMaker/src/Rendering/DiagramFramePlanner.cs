using System;
using System.Globalization;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.PublicApi.ProjectMaker.Rendering
{
    /// <summary>
    /// Decides, from the requested mode and from a scale or a box cap, which rectangle of the drawing the
    /// bitmap shows and how big it is, in pixels and drawing-space units alike. It reads neither a window nor
    /// a graphics surface: it works only from the measurements handed to it.
    /// </summary>
    public static class DiagramFramePlanner
    {
        /// <summary>Largest bitmap side, in pixels.</summary>
        public const int MaxImageSide = 4000;

        /// <summary>Longest side, in pixels, when no size was requested.</summary>
        public const int DefaultLongSide = 1280;

        // What is drawn when the schema offers nothing at all: a small empty canvas, so the caller still
        // gets a picture.
        private const float FallbackRegionWidth = 400f;
        private const float FallbackRegionHeight = 300f;

        /// <summary>
        /// Works out what to draw. <paramref name="source"/> is what was measured off the graph surface; it
        /// may be empty, in which case the fallbacks say what was drawn instead. A size request is validated
        /// before any measuring is used, so a broken combination is reported even when the schema has
        /// nothing to draw.
        /// </summary>
        public static bool TryPlan(GetDiagramImageInput input, DiagramFrameSource source, out DiagramFrame frame, out string error)
        {
            frame = null;
            error = null;

            // A null input reads as no request at all: Full mode, no scale and no box, so the
            // default long side applies.
            var requestedScale = input?.Scale ?? 0f;
            var maxWidth = input?.MaxWidth ?? 0;
            var maxHeight = input?.MaxHeight ?? 0;
            var mode = input?.Mode ?? DiagramImageMode.Full;

            // Zero means "not given" for all three, so only negative values are refused here.
            if (requestedScale < 0f || maxWidth < 0 || maxHeight < 0)
            {
                error = "scale, maxWidth and maxHeight cannot be negative.";
                return false;
            }

            // Two knobs for one size: letting both be set would need a tie-break nobody could guess.
            if (requestedScale > 0f && (maxWidth > 0 || maxHeight > 0))
            {
                error = "scale cannot be combined with maxWidth or maxHeight. Pass scale to fix the drawing size, or maxWidth/maxHeight to fit the image into a box.";
                return false;
            }

            // A box larger than the bitmap limit is reduced to it.
            maxWidth = Math.Min(maxWidth, MaxImageSide);
            maxHeight = Math.Min(maxHeight, MaxImageSide);

            var region = SelectRegion(mode, source, out var note);

            // An explicit scale is taken as given and may exceed the limit; the truncation below
            // handles that. Example: a 2000 by 1000 region with no request gives 1280 / 2000 =
            // 0.64, so the bitmap is 1280 by 640.
            var scale = requestedScale > 0f
                ? requestedScale
                : FitScale(region, maxWidth, maxHeight, NaturalScale(mode, source));

            // When the chosen scale would make the bitmap larger than the limit, the region is cut down to
            // what fits, keeping its top-left corner - so a left-aligned scheme still keeps its start.
            var isTruncated = false;
            // Drawing-space extent that fits the pixel limit at this scale; at scale 2 it is 2000
            // units per side.
            var limit = MaxImageSide / scale;
            if (region.Width > limit || region.Height > limit)
            {
                region = new DiagramBoundsDto
                {
                    X = region.X,
                    Y = region.Y,
                    Width = Math.Min(region.Width, limit),
                    Height = Math.Min(region.Height, limit),
                };
                isTruncated = true;
                // Appended to any earlier note, so a fallback explanation and the truncation
                // explanation both reach the caller.
                note = Join(note, string.Format(CultureInfo.InvariantCulture,
                    "scale {0} does not fit {1} pixels per side, ", Format(scale), MaxImageSide)
                    + "so only the top-left part of the region is in the frame. Drop scale to get the whole thing scaled down instead.");
            }

            frame = new DiagramFrame
            {
                Region = region,
                Scale = scale,
                PixelWidth = ToPixels(region.Width, scale),
                PixelHeight = ToPixels(region.Height, scale),
                IsTruncated = isTruncated,
                Note = note,
            };
            return true;
        }

        /// <summary>
        /// Visible falls back to the whole diagram when the schema window reports no viewport, rather than
        /// failing; an empty schema falls back to a blank canvas.
        /// </summary>
        private static DiagramBoundsDto SelectRegion(DiagramImageMode mode,
            DiagramFrameSource source,
            out string note)
        {
            note = null;

            if (mode == DiagramImageMode.Visible)
            {
                // Copied rather than returned as is, so cutting the region down never alters the
                // caller's source object.
                if (IsUsable(source?.Viewport))
                    return Copy(source.Viewport);

                note = "The schema window has no visible area to read, so the whole schema was drawn instead.";
            }

            if (IsUsable(source?.Content))
                return Copy(source.Content);

            // Joined rather than assigned, so a Visible request that fell through keeps its first
            // note too.
            note = Join(note, "The schema reported nothing to draw, so the image is empty canvas.");
            // X and Y stay at 0, so the blank canvas starts at the drawing origin.
            return new DiagramBoundsDto { Width = FallbackRegionWidth, Height = FallbackRegionHeight };
        }

        /// <summary>
        /// The scale a visible frame starts from when none was asked for: the editor's own zoom makes it
        /// pixel for pixel. Other modes, and any surface that reported no usable zoom, work from 1.
        /// </summary>
        private static float NaturalScale(DiagramImageMode mode, DiagramFrameSource source)
        {
            if (mode != DiagramImageMode.Visible)
                return 1f;

            var zoom = source?.Zoom ?? 0f;
            // A zero or negative zoom would give a zero or inverted size, so it is treated as 1.
            return zoom > 0f ? zoom : 1f;
        }

        private static float FitScale(DiagramBoundsDto region, int maxWidth, int maxHeight, float natural)
        {
            // Without a box the default limit is on the LONGER side, so a portrait schema does not become a
            // tall narrow strip; with a box, each given side caps its own axis.
            var byRequest = maxWidth <= 0 && maxHeight <= 0
                ? (float)DefaultLongSide / Math.Max(region.Width, region.Height)
                : Math.Min(
                    (maxWidth > 0 ? maxWidth : MaxImageSide) / region.Width,
                    (maxHeight > 0 ? maxHeight : MaxImageSide) / region.Height);

            // Never larger than the natural scale, and never past the pixel limit on the longer side.
            return Math.Min(Math.Min(byRequest, natural), MaxImageSide / Math.Max(region.Width, region.Height));
        }

        private static int ToPixels(float extent, float scale)
            => Math.Max(1, Math.Min(MaxImageSide, (int)Math.Round(extent * scale)));

        private static bool IsUsable(DiagramBoundsDto bounds)
            => bounds != null && bounds.Width > 0f && bounds.Height > 0f;

        private static DiagramBoundsDto Copy(DiagramBoundsDto bounds)
            => new DiagramBoundsDto { X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height };

        private static string Join(string first, string second)
            => string.IsNullOrEmpty(first) ? second : first + " " + second;

        private static string Format(float value)
            => value.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
