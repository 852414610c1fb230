/*
 * Checks how DiagramFramePlanner.TryPlan turns a size request and the diagram's bounds into a
 * pixel frame. It covers the default fit, the visible mode and its fallback, the blank canvas for
 * an empty source, cutting the region when a scale is too large, and refusing bad requests before
 * the source is read. Each test reads the frame and the error through the out parameters and
 * checks only the fields it names.
 */
using CyneRex.PublicApi.ProjectMaker.Dtos;
using CyneRex.PublicApi.ProjectMaker.Rendering;
using Xunit;

namespace Net10.Tests;

public class DiagramFramePlannerTests
{
    /// <summary>
    /// Short builder for a bounds DTO, so each test gives x, y, width and height in one call.
    /// </summary>
    private static DiagramBoundsDto B(float x, float y, float w, float h) => new() { X = x, Y = y, Width = w, Height = h };

    [Fact]
    public void TryPlan_NoRequestFitsTheLongSideInto1280()
    {
        // With a null request the long side is fitted to 1280: 1280 / 2000 = 0.64, so the 2000 x
        // 1000 content becomes 1280 x 640 pixels with no truncation and no note.
        Assert.True(DiagramFramePlanner.TryPlan(null!, new DiagramFrameSource { Content = B(10, 20, 2000, 1000) }, out var f, out var err));

        Assert.Null(err);
        Assert.Equal(0.64f, f.Scale, 4);
        Assert.Equal((1280, 640), (f.PixelWidth, f.PixelHeight));
        Assert.False(f.IsTruncated);
        Assert.Null(f.Note);
    }

    [Fact]
    public void TryPlan_VisibleUsesViewportAtZoom_OrFallsBackToWholeSchema()
    {
        // Expected trace: the viewport at zoom 1.5 gives 400 * 1.5 = 600 by 300 * 1.5 = 450
        // pixels, and the region starts at the viewport's x of 100, not at the content's origin.
        var src = new DiagramFrameSource { Content = B(0, 0, 3000, 3000), Viewport = B(100, 100, 400, 300), Zoom = 1.5f };
        var input = new GetDiagramImageInput { Mode = DiagramImageMode.Visible };

        Assert.True(DiagramFramePlanner.TryPlan(input, src, out var f, out _));
        Assert.Equal((1.5f, 600, 450, 100f), (f.Scale, f.PixelWidth, f.PixelHeight, f.Region.X));

        // Clearing the viewport makes the same visible request fall back to the whole 3000-wide
        // content, and the note says so.
        src.Viewport = null;
        Assert.True(DiagramFramePlanner.TryPlan(input, src, out f, out _));
        Assert.Equal(3000f, f.Region.Width);
        Assert.Contains("whole schema", f.Note);
    }

    [Fact]
    public void TryPlan_EmptySchemaGivesBlankCanvas_BoxCapsEachSide()
    {
        // A source with no content still yields a 400 x 300 region, and the width cap of 200
        // halves both sides to 200 x 150, keeping the aspect ratio.
        Assert.True(DiagramFramePlanner.TryPlan(new GetDiagramImageInput { MaxWidth = 200 }, new DiagramFrameSource(), out var f, out _));

        Assert.Equal((400f, 300f), (f.Region.Width, f.Region.Height));
        Assert.Equal((200, 150), (f.PixelWidth, f.PixelHeight));
        Assert.Contains("empty canvas", f.Note);
    }

    [Fact]
    public void TryPlan_ScaleTooLargeCutsTheRegionFromTopLeft()
    {
        var src = new DiagramFrameSource { Content = B(5, 5, 3000, 500) };

        // At scale 2 the 3000 x 500 content would be 6000 pixels wide. The expected region keeps
        // its top-left origin at x 5 and shrinks its width to 2000, which gives a 4000 x 1000
        // image.
        Assert.True(DiagramFramePlanner.TryPlan(new GetDiagramImageInput { Scale = 2f }, src, out var f, out _));

        Assert.True(f.IsTruncated);
        Assert.Equal((5f, 2000f, 500f), (f.Region.X, f.Region.Width, f.Region.Height));
        Assert.Equal((4000, 1000), (f.PixelWidth, f.PixelHeight));
        Assert.Equal(3000f, src.Content.Width); // the caller's bounds are not altered
    }

    [Theory]
    [InlineData(-1f, 0, 0, "negative")]
    [InlineData(1.5f, 800, 0, "cannot be combined")]
    public void TryPlan_RejectsBadSizeRequestsEvenWithNothingToDraw(float scale, int maxW, int maxH, string expected)
    {
        var input = new GetDiagramImageInput { Scale = scale, MaxWidth = maxW, MaxHeight = maxH };

        // A null source shows the size request is checked first; a failed plan gives a null frame
        // together with an error text.
        Assert.False(DiagramFramePlanner.TryPlan(input, null!, out var f, out var err));

        Assert.Null(f);
        Assert.Contains(expected, err);
    }
}
