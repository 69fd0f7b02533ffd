namespace CodeHelper.Core.Database.Attributes;

/// <summary>
/// Class-level only; without AllowMultiple, a class declares one set of procedure names.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DBInfo : Attribute {
	public string ListSP { get; set; } = "";
	public string DeleteSP { get; set; } = "";
	public string SaveSP { get; set; } = "";
	public string SaveReturnID { get; set; } = "";
	
	/// <param name="storedProcedureSave">Stored Procedure para gravação</param>
	/// <param name="storedProcedureDelete">Stored Procedure para deleção</param>
	/// <param name="storedProcedureList">Stored Procedure para pesquisa</param>
	public DBInfo(string storedProcedureSave, string saveReturnID, string storedProcedureDelete = "", string storedProcedureList = "") {
		// Omitted delete and list names stay empty; save and return-ID names are always required.
		this.SaveSP = storedProcedureSave;
		this.SaveReturnID = saveReturnID;
		this.DeleteSP = storedProcedureDelete;
		this.ListSP = storedProcedureList;
	}
}
