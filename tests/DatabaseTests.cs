/*
 * Tests Save, Delete, GetData, GetList and ExecuteScalar on Person rows and checks the outcome by
 * reading rows back through Rows, which keeps to names starting with the tag that Saved puts in
 * front of each name.
 */
using CodeHelper.Core.Database.Attributes;
using CodeHelper.Core.Database.SqlServer;
using Example;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Tests;

// Runs against the stand-in that stubs/start starts; each test keeps to the rows whose names begin with its own tag.
public class DatabaseTests {
	const string Conn = "Server=127.0.0.1,1433;User Id=sa;Password=sa;Encrypt=False";
	/// <summary>
	/// xUnit makes a new class instance for every test, so each test gets a tag of its own.
	/// </summary>
	readonly string tag = Guid.NewGuid().ToString("N");

	Person Saved(string name) {
		var p = new Person { Name = tag + name };
		p.Save(Conn);
		return p;
	}

	/// <summary>
	/// The tag goes straight into the SQL text, and order is appended after ORDER BY id, so "DESC"
	/// reverses the rows.
	/// </summary>
	List<Person> Rows(string order = "", bool addEmptyObject = false) =>
		Database.GetList(typeof(Person), Conn, $"SELECT * FROM person WHERE name LIKE '{tag}%' ORDER BY id {order}", addEmptyObject).Cast<Person>().ToList();

	[Fact]
	public void GetDataLoadsTheSelectedRowAndLeavesNullColumnsAlone() {
		var a = Saved("a");
		Saved("b");
		var p = new Person();
		p.GetData(Conn, "person_get", ["id", a.Id]);
		// Active was never set and is not saved, so the true seen here is the value read from the
		// row.
		Assert.Equal((a.Id, tag + "a", true), (p.Id, p.Name, p.Active));

		var nameless = new Person();
		nameless.Save(Conn);
		var q = new Person { Name = "unchanged" };
		q.GetData(Conn, "person_get", ["id", nameless.Id]);
		// The saved row's name is null, and Name keeps "unchanged", so a null column leaves the
		// property as it was.
		Assert.Equal((nameless.Id, "unchanged"), (q.Id, q.Name));
	}

	[Fact]
	public void SaveWritesTheIdBackAndUpdatesTheRowWhenSavedAgain() {
		var p = Saved("a");
		Assert.True(p.Id > 0);
		p.Name = tag + "b";
		p.Save(Conn);
		Assert.Equal([(p.Id, tag + "b")], Rows().Select(r => (r.Id, r.Name)));
		new object().Save("Server=no-such-server"); // no [DBInfo]: no call
		// This type differs from Person only in DBInfo's second argument, person_id instead of id,
		// and that is enough for Save to throw.
		Assert.Throws<InvalidOperationException>(() => new PersonOfUnknownReturnID { Name = tag + "c" }.Save(Conn));
	}

	[DBInfo("person_save", "person_id")]
	public class PersonOfUnknownReturnID : Person { }

	[Fact]
	public void SaveThroughAProcedureStoresOnlyTheSaveToDBFields() {
		var id = new Person { Name = tag, Active = false }.Save(Conn, "person_save");
		// Active was false on the object but reads back true, because saveToDB: false keeps it out
		// of what person_save receives.
		Assert.Equal([(Convert.ToInt32(id), true)], Rows().Select(r => (r.Id, r.Active)));
	}

	[Fact]
	public void DeleteRemovesOnlyTheObjectsRow() {
		var a = Saved("a");
		var b = Saved("b");
		a.Delete(Conn);
		Assert.Equal([b.Id], Rows().Select(r => r.Id));
	}

	[Fact]
	public void DeleteThroughAProcedureRemovesTheRowOfTheKey() {
		var a = Saved("a");
		var b = Saved("b");
		b.Delete(Conn, "person_delete");
		Assert.Equal([a.Id], Rows().Select(r => r.Id));
	}

	[Fact]
	public void GetListFromAQueryKeepsItsOrderAndAddsTheEmptyObjectLast() {
		var a = Saved("a");
		var b = Saved("b");
		// DESC puts b before a, and the empty object, with Id 0 and a null Name, comes after the
		// rows.
		Assert.Equal([(b.Id, b.Name), (a.Id, a.Name), (0, null)], Rows("DESC", true).Select(r => (r.Id, r.Name)));
	}

	[Fact]
	public void GetListFromAProcedureReturnsTheMatchingRows() {
		Saved("a");
		var b = Saved("b");
		var list = Database.GetList(typeof(Person), Conn, "person_list", ["name", tag + "b"]);
		Assert.Equal([b.Id], list.Cast<Person>().Select(r => r.Id));
	}

	[Fact]
	public void ExecuteScalarReturnsTheProceduresValue() {
		Saved("a");
		Saved("b");
		// The count arrives boxed as a long, so 2L is needed for the comparison to succeed, since
		// a boxed int would not equal it.
		Assert.Equal(2L, Database.ExecuteScalar("person_count", Conn, ["name", tag + "%"]));
	}

	[Fact]
	public void AnEnvironmentVariableNameGivesItsConnectionString() {
		Saved("a");
		Environment.SetEnvironmentVariable("CODEHELPER_TEST_DB", Conn);
		// Only one tagged row exists here, and the variable's name is passed where a connection
		// string would go.
		Assert.Equal(1L, Database.ExecuteScalar("person_count", "CODEHELPER_TEST_DB", ["name", tag + "%"]));
	}

	[Fact]
	public void AnUnknownProcedureRaisesMariaDBsMessage() {
		var e = Assert.Throws<SqlException>(() => Database.ExecuteScalar("no_such_procedure", Conn, []));
		Assert.Contains("no_such_procedure does not exist", e.Message);
	}
}
