// Stand-in for RatStash, the item database library of the real program: only the members that
// BraroTo.Scanner and the RatEye stand-in call, written from those calls.
namespace RatStash;

public enum Language
{
    English
}

public class Item
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
}

public class Database
{
    private readonly Dictionary<string, Item> items;

    private Database(Dictionary<string, Item> items) => this.items = items;

    public static Database FromItems(IEnumerable<Item> items) => new(items.ToDictionary(item => item.Id));

    public Item GetItem(string id) => items[id];
}
