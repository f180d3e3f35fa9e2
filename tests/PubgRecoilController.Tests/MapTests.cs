/*
 * Checks the map helpers: MapZoomProfile's zoom levels, calibration slugs and grid-square choice,
 * and MapPathMeasurement's point limit and pixel totals. It also checks localized calibration
 * names and SecretRoomCatalog loading through the real ApiClient over FakeServer. Most tests are
 * pure calculations. The names test switches the shared LocalizationService to English and
 * restores Russian in finally. The catalog test unhooks its handler in finally because Loaded is
 * static.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.Tests;

public class MapTests
{
    [Fact]
    public void ZoomProfileHasLevelsUpToItsMaximumAndASlugPerSpeed()
    {
        // Default equals the profile for a null speed, and ZoomLevels holds every integer from 0
        // to MaxZoom inclusive.
        var profile = MapZoomProfile.Default;
        Assert.Equal(MapZoomProfile.For(null), profile);
        Assert.Equal(Enumerable.Range(0, profile.MaxZoom + 1), profile.ZoomLevels);
        var faster = MapZoomProfile.For(2);
        // A faster speed reaches the top magnification in fewer wheel steps.
        Assert.True(faster.MaxZoom < profile.MaxZoom);
        Assert.NotEqual(profile.CalibrationSlug("8x8"), faster.CalibrationSlug("8x8"));
        // A speed that differs only in the seventh decimal maps to the same slug as 2.
        Assert.Equal(faster.CalibrationSlug("8x8"), MapZoomProfile.For(2.0000001).CalibrationSlug("8x8"));
    }

    [Fact]
    public void SquareSizeFollowsTheCalibratedScaleOrTheWholeMapEstimate()
    {
        var profile = MapZoomProfile.Default;
        // 8 km on 1080 px is 135 px/km at zoom 0: the 1 km grid; at the top zoom the 100 m grid.
        Assert.Equal(1000, profile.SquareMeters(8, 0, 1080, new Dictionary<int, double>()));
        Assert.Equal(100, profile.SquareMeters(8, profile.MaxZoom, 1080, new Dictionary<int, double>()));
        // A calibration stored for the zoom wins over the whole-map estimate. 900 at zoom 0
        // selects the 100 m square, and 300 at the top zoom selects the 1 km square.
        Assert.Equal(100, profile.SquareMeters(8, 0, 1080, new Dictionary<int, double> { [0] = 900 }));
        Assert.Equal(1000, profile.SquareMeters(8, profile.MaxZoom, 1080, new Dictionary<int, double> { [profile.MaxZoom] = 300 }));
    }

    [Fact]
    public void PathAddsUpToFivePointsThenStartsAgain()
    {
        var path = new MapPathMeasurement();
        // A point whose third argument differs from the path's (3 after 2) is refused, leaving two
        // points.
        Assert.True(path.Add(0, 0, 2));
        Assert.True(path.Add(30, 40, 2));
        Assert.False(path.Add(60, 80, 3));
        Assert.Equal(2, path.Count);
        Assert.True(path.Add(30, 0, 2));
        // Pixels are summed segment lengths: (0,0)→(30,40) is 50 and (30,40)→(30,0) is 40, which
        // makes 90.
        Assert.Equal(90, path.TotalPixels, 6);
        Assert.Equal(1500, MapPathMeasurement.Meters(300, 200), 6);
        path.Add(1, 1, 2);
        path.Add(2, 2, 2);
        // Once five points are in, the next Add starts over. The new point is accepted even with a
        // different third argument, 4, leaving one point and zero pixels.
        Assert.True(path.Add(5, 5, 4));
        Assert.Equal(1, path.Count);
        Assert.Equal(0, path.TotalPixels);
        // Letters count from index 0, so 4 is E, and PathText(3) joins the first three letters
        // with en dashes.
        Assert.Equal("E", MapPathMeasurement.Letter(4));
        Assert.Equal("A–B–C", MapDistanceToastService.PathText(3));
    }

    [Fact]
    public void CalibrationNamesNameTheZoomAndTheSquare()
    {
        var localization = LocalizationService.Instance;
        localization.Apply("en");
        try
        {
            // Zoom 0 and the maximum have names of their own; levels in between show as
            // level/maximum.
            Assert.Equal("whole map", MapCalibrationData.GetZoomDisplayName(0, 7));
            Assert.Equal("zoom 3/7", MapCalibrationData.GetZoomDisplayName(3, 7));
            Assert.Equal("max zoom", MapCalibrationData.GetZoomDisplayName(7, 7));
            Assert.Equal("a 1 km square", MapCalibrationData.GetSquareDisplayName(1000));
            Assert.Equal("a 100 m square", MapCalibrationData.GetSquareDisplayName(100));
        }
        finally { localization.Apply("ru"); }
    }

    [Fact]
    public async Task CatalogLoadsTheRouteAnswerAndRaisesLoaded()
    {
        // The JSON id is lower case, and Find is later given upper case, so the lookup ignores
        // case.
        const string answer = """[{"id":"salt-reach","name":"Salt Reach","size":"4x4","sizeGroup":"4 × 4 km","rooms":[{"name":"Brine works","x":0.9,"y":1.4}]}]""";
        var handler = new FakeServer();
        handler.AnswerJson(HttpStatusCode.OK, answer);
        var api = new ApiClient(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1/api/") });
        var loaded = 0;
        void OnLoaded() => loaded++;
        SecretRoomCatalog.Loaded += OnLoaded;
        try { await SecretRoomCatalog.LoadAsync(api); }
        finally { SecretRoomCatalog.Loaded -= OnLoaded; }

        // The route is resolved against the base address's /api/ path, and the trailing space
        // shows that no Authorization header was sent.
        Assert.Equal("GET http://127.0.0.1/api/map/secret-rooms ", handler.Seen);
        // Loaded is raised exactly once for this load.
        Assert.Equal(1, loaded);
        var map = SecretRoomCatalog.Find("SALT-REACH");
        Assert.Equal(new SecretRoom("Brine works", 0.9, 1.4), Assert.Single(map!.Rooms));
        Assert.Equal(("4x4", "4 × 4 km"), (map.Size, map.SizeGroup));
    }
}
