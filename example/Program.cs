/*
 * Runs each library call on Person in turn: two inserts, an update, list queries by SQL text and
 * by procedure, a single-row load, a scalar count, deletes by key and by procedure, and a final
 * list.
 */
using CodeHelper.Core.Database.SqlServer;
using Example;

// the library reads the connection string from this environment variable
const string conn = "CODEHELPER_DB";

var ann = new Person { Name = "Ann" };
var bob = new Person { Name = "Bob" };
ann.Save(conn);
bob.Save(conn);
Console.WriteLine($"Saved: {ann}, {bob}");
bob.Name = "Robert";
// Bob already holds the Id written back by his first save, so this save updates his row rather
// than adding one.
bob.Save(conn);
Console.WriteLine($"Saved again: {bob}");
Print("GetList (text query, empty object added):", Database.GetList(typeof(Person), conn, "SELECT * FROM person ORDER BY id", true));
Print("GetList (person_list, name like '%o%'):", Database.GetList(typeof(Person), conn, "person_list", ["name", "%o%"]));
var loaded = new Person();
loaded.GetData(conn, "person_get", ["id", ann.Id]);
Console.WriteLine($"GetData: {loaded}");
Console.WriteLine($"ExecuteScalar (person_count): {Database.ExecuteScalar("person_count", conn, ["name", "%"])}");
ann.Delete(conn);
bob.Delete(conn, "person_delete");
Print("GetList after deleting both:", Database.GetList(typeof(Person), conn, "SELECT * FROM person ORDER BY id"));

static void Print(string title, List<object> list) {
	Console.WriteLine(title);
	list.ForEach(p => Console.WriteLine($"  {p}"));
}
