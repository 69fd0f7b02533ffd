/*
 * Maps a person row to the library's save, delete and list calls; Active is read from rows but
 * left out of saves.
 */
using CodeHelper.Core.Database.Attributes;

namespace Example;

[DBInfo("person_save", "id", "person_delete", "person_list")]
public class Person {
	[DBField("id", isKey: true)]
	public int Id { get; set; }
	[DBField("name")]
	public string? Name { get; set; }
	[DBField("active", saveToDB: false)]
	public bool Active { get; set; }

	public override string ToString() => $"#{Id} {Name} (active: {Active})";
}
