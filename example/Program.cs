using lanlaNix.LocalServer;

// Opens a file database in the folder given as the argument (a new temporary folder when none is given),
// stores two members, reads one back by key, updates one, deletes one and prints what it read.
string folder = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("lanlaNix-example-").FullName;
Directory.CreateDirectory(folder);
Console.WriteLine("Database folder: " + folder);

var db = new DB(1, folder);
db.GetConfig().EnsureTable<Member>("Member", "Id");
db.GetConfig().EnsureIndex<Member>("Member", "Name");
var auto = db.Open();

auto.Insert("Member", new Member { Id = 1, Name = "Ann", Age = 31 });
auto.Replace("Member", new Member { Id = 2, Name = "Bob", Age = 25 });
Console.WriteLine("Get 1:    " + DB.ToString(auto.Get<Member>("Member", 1L)));

auto.Update("Member", new Member { Id = 2, Name = "Bob", Age = 26 });
Console.WriteLine("Update 2: " + DB.ToString(auto.Get<Member>("Member", 2L)));

auto.Delete("Member", 1L);
Console.WriteLine("Delete 1: " + (auto.Get<Member>("Member", 1L) == null ? "gone" : "still there"));

foreach (var m in auto.Select<Member>("from Member where Age>? order by Id", 20))
{
    Console.WriteLine("Select:   " + DB.ToString(m));
}
db.Dispose();

public class Member
{
    public long Id { get; set; }
    public string Name { get; set; }
    public int Age { get; set; }
}
