namespace CodeHelper.Core.Database.Attributes;

/// <summary>
/// Allowed on properties and fields; without AllowMultiple, a member holds at most one.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class DBFieldAttribute : Attribute {
	public string FieldName { get; set; } = "";
	public bool SaveToDB   { get; set; } = true;
	public bool IsKey { get; set; } = false;

	/// <summary>
	/// Initializes a new instance of the <see cref="DBFieldAttribute"/> class.
	/// </summary>
	/// <param name="fieldName">Nome do campo na tabela</param>
	/// <param name="saveToDB">Indica se o campo é gravado no banco de dados</param>
	/// <param name="isKey">Indica se o campo é chave primária na tabela</param>
	public DBFieldAttribute(string fieldName, bool saveToDB = true, bool isKey = false) {
		// Every constructor call assigns all three values, overriding the initializers above.
		this.FieldName = fieldName;
		this.SaveToDB	 = saveToDB;
		this.IsKey 		 = isKey;
	}
}
