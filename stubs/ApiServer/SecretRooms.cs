// Stand-in for the API's secret-room catalog: serves the made-up maps of secret-rooms.json; no session needed.
using System.Text.Json;

static class SecretRooms
{
    public static void Map(RouteGroupBuilder api, string contentRoot)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
        var maps = JsonSerializer.Deserialize<List<RoomMap>>(File.ReadAllText(Path.Combine(contentRoot, "secret-rooms.json")), options) ?? [];
        api.MapGet("/map/secret-rooms", () => Results.Ok(maps));
    }

    sealed record Room(string Name, double X, double Y);

    sealed record RoomMap(string Id, string Name, string Size, string SizeGroup, List<Room> Rooms);
}
