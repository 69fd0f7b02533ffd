using System.Reflection;
using Microsoft.Data.SqlClient;
using CodeHelper.Core.Database.Attributes;

namespace CodeHelper.Core.Database.SqlServer;

/// <summary>
/// Every call opens and closes its own connection. The connection string argument may instead be
/// the name of an environment variable.
/// </summary>
public static class Database {
	/// <summary>
	///   Carrega um objeto com os dados retornados pela stored procedure.
	///  * Somente a primeira linha é tratada
	/// </summary>
	/// <param name="MyObject">Objeto a ser carregado com os dados</param>
	/// <param name="DBConnString">String de conexão com o banco de dados</param>
	/// <param name="storedProcedure">Stored Procedure para pesquisa</param>
	/// <param name="parameters">Parâmetros que são solicitados pela Stored Procedure</param>
	public static void GetData(this object MyObject, string DBConnString, string storedProcedure, object[] parameters) {

		// caso a string de conexão seja uma variável de ambiente, a variável é carregada
		GetDBConnString(ref DBConnString);

		// Only the first row is used. If the procedure returns no rows, the object is left as it
		// was.
		using (var conn = new SqlConnection(DBConnString)) {
			conn.Open();
			using (var command = new SqlCommand()
			{
				CommandText = storedProcedure,
				Connection = conn,
				CommandType = System.Data.CommandType.StoredProcedure
			}) {
				command.AddParameters(parameters);
				var reader = command.ExecuteReader();
				MyObject.SetData(reader);
				reader.Close();
				conn.Close();
			}
		}
	}

	/// <summary>
	///  Method <c>Save</c> faz o salvamento do objeto no banco de dados
	/// </summary>
	/// <param name="obj">Objeto a ser salvo</param>
	/// <param name="DBConnString">String de conexão com o banco de dados</param>
	public static void Save<T>(this T obj, string DBConnString) {

		// caso a string de conexão seja uma variável de ambiente, a variável é carregada
		GetDBConnString(ref DBConnString);

		// With no DBInfo or an empty SaveSP, nothing is called and no connection is opened.
		DBInfo? _dbInfo = (DBInfo?)obj!.GetType().GetCustomAttribute(typeof(DBInfo));
		if (_dbInfo != null && !string.IsNullOrEmpty(_dbInfo.SaveSP)) {
			object? _retVal = 
				obj.Save(DBConnString, _dbInfo.SaveSP);
			// If the procedure returns no value, the key property keeps its old value.
			if (_retVal != null && !string.IsNullOrEmpty(_dbInfo.SaveReturnID)) {
				try {
					// Single throws when no DBField, or more than one, has the SaveReturnID name.
					// A value that Convert.ChangeType cannot convert also throws. Both are
					// rethrown as InvalidOperationException after the row has already been saved.
					PropertyInfo? _p = 
						obj.GetType().GetProperties()
							.Where(p => p.GetCustomAttribute(typeof(DBFieldAttribute))!=null)
							.Single(p => p.DBField()!.FieldName == _dbInfo.SaveReturnID);
					if (_p is not null)
						_p.SetValue(obj, Convert.ChangeType(_retVal, _p.PropertyType));
				} catch (Exception ex) {
					throw new InvalidOperationException($"O ID retornado por {_dbInfo.SaveSP} não pôde ser gravado no campo {_dbInfo.SaveReturnID}", ex);
				}
			}
		}
	}

	public static void Delete(this object MyObject, string DBConnString) {

		// caso a string de conexão seja uma variável de ambiente, a variável é carregada
		GetDBConnString(ref DBConnString);

		// inherit is false here, so only a DBInfo declared on the object's own class counts. A
		// subclass without its own DBInfo deletes nothing.
		DBInfo? _dbInfo = (DBInfo?)MyObject.GetType().GetCustomAttribute(typeof(DBInfo), false);
		if (_dbInfo!=null && !string.IsNullOrEmpty(_dbInfo.DeleteSP))
			Delete(MyObject, DBConnString, _dbInfo.DeleteSP);
	}

	public static object? Delete(this object MyObject, string DBConnString, string storedProcedure) {

		// caso a string de conexão seja uma variável de ambiente, a variável é carregada
		GetDBConnString(ref DBConnString);

		object? ret = null;

		if (MyObject!=null) {
			using (var conn = new SqlConnection(DBConnString)) {
				conn.Open();
				using (var command = new SqlCommand()
				{
					CommandText = storedProcedure,
					Connection = conn,
					CommandType = System.Data.CommandType.StoredProcedure
				})
				{
					// Only properties marked IsKey are sent, each named by its FieldName.
					PropertyInfo[] properties = MyObject.GetType().GetProperties();
					foreach (var prop in properties) {
						DBFieldAttribute? dbField = prop.DBField();
						if (dbField != null && dbField.IsKey)
							command.Parameters.Add(new SqlParameter(dbField.FieldName, prop.GetValue(MyObject)));
					}
					ret = command.ExecuteScalar();
					conn.Close();
				}
			}
		}

		return ret;
	}
	
	public static object? Save(this object? MyObject, string DBConnString, string storedProcedure) {

		// caso a string de conexão seja uma variável de ambiente, a variável é carregada
		GetDBConnString(ref DBConnString);

		object? ret = null;

		if (MyObject!=null) {
			using (var conn = new SqlConnection(DBConnString)) {
				conn.Open();
				using (var command = new SqlCommand()
				{
					CommandText = storedProcedure,
					Connection = conn,
					CommandType = System.Data.CommandType.StoredProcedure
				}) {
					// Every DBField property with SaveToDB is sent, the key included.
					PropertyInfo[] properties = MyObject.GetType().GetProperties();
					foreach (var prop in properties) {
						DBFieldAttribute? dbField = prop.DBField();
						if (dbField != null && dbField.SaveToDB)
							command.Parameters.Add(new SqlParameter(dbField.FieldName, prop.GetValue(MyObject)));
					}
					ret = command.ExecuteScalar();
					conn.Close();
				}
			}
		}

		return ret;
	}

	/// <summary>
	/// Each row becomes a new instance made through the parameterless constructor of objectType,
	/// which must have one.
	/// </summary>
	public static List<object> GetList(Type objectType, string DBConnString, string sqlQuery, bool addEmptyObject = false) {

		// caso a string de conexão seja uma variável de ambiente, a variável é carregada
		GetDBConnString(ref DBConnString);

		var ret = new List<object>();

		using (var conn = new SqlConnection(DBConnString)) {
			conn.Open();
			using (var command = new SqlCommand()
			{
				CommandText = sqlQuery,
				Connection = conn,
				CommandType = System.Data.CommandType.Text
			}) {
				SqlDataReader reader = command.ExecuteReader();
				if (reader.HasRows) {
					while (reader.Read()) {
						object objInst = Activator.CreateInstance(objectType)!;
						// false because the while loop has already moved the reader to this row.
						objInst.SetData(reader, false);
						ret.Add(objInst);
					}
				}
				reader.Close();
				conn.Close();
				// The empty object is added even when there are no rows, so the list is never
				// empty in that case.
				if (addEmptyObject)
					ret.Add(Activator.CreateInstance(objectType)!);
				return ret;
			}
		}
	}

	/// <summary>
	/// parameters are flat name/value pairs, as in AddParameters.
	/// </summary>
	public static List<object> GetList(Type objectType, string DBConnString, string storedProcedure, object[] parameters, bool addEmptyObject = false) {

		// caso a string de conexão seja uma variável de ambiente, a variável é carregada
		GetDBConnString(ref DBConnString);

		var ret = new List<object>();

		using (var conn = new SqlConnection(DBConnString)) {
			conn.Open();
			using (var command = new SqlCommand() {
				CommandText = storedProcedure,
				Connection = conn,
				CommandType = System.Data.CommandType.StoredProcedure
			}) {
				command.AddParameters(parameters);
				SqlDataReader reader = command.ExecuteReader();
				if (reader.HasRows) {
					while (reader.Read()) {
						object objInst = Activator.CreateInstance(objectType)!;
						objInst.SetData(reader, false);
						ret.Add(objInst);
					}
				}
				reader.Close();
				conn.Close();
				if (addEmptyObject)
					ret.Add(Activator.CreateInstance(objectType)!);
				return ret;
			}
		}
	}

	public static object? ExecuteScalar(string storedProcedure, string DBConnString, object[] parameters) {

		// caso a string de conexão seja uma variável de ambiente, a variável é carregada
		GetDBConnString(ref DBConnString);

		using (var conn = new SqlConnection(DBConnString)) {
			conn.Open();
			using (var command = new SqlCommand() {
				CommandText = storedProcedure,
				Connection = conn,
				CommandType = System.Data.CommandType.StoredProcedure
			}) {
				command.AddParameters(parameters);

				// Gives the first column of the first row, or null when there are no rows.
				object? ret = command.ExecuteScalar();
				conn.Close();

				return ret;
			}
		}
	}

	/// <summary>
	///  Verifica se a string de conexão é uma variável de ambiente e retorna o valor da variável.
	/// </summary>
	private static void GetDBConnString(ref string DBConnString) {
		// If a variable with this name exists, its value replaces the string; otherwise the string
		// is used as given. Null or empty is left alone.
		if (!string.IsNullOrEmpty(DBConnString))
			DBConnString = Environment.GetEnvironmentVariable(DBConnString) ?? DBConnString;
	}
	private static void AddParameters(this SqlCommand command, object[]? parameters) {
		if (parameters != null && parameters.Length > 0) {
			// Pairs are read as name, value; for example ["id", 5] gives one parameter id = 5. An
			// odd length throws on the last name, because parameters[i + 1] is out of range.
			for (int i = 0; i < parameters.Length; i += 2)
				command.Parameters.Add(new SqlParameter(parameters[i].ToString(), parameters[i + 1]));
		}
	}
	/// <summary>
	/// mustReadNextRecord advances to the first row itself. Callers already inside a Read loop pass
	/// false.
	/// </summary>
	private static void SetData(this object? MyObject, SqlDataReader reader, bool mustReadNextRecord = true) {
		if (MyObject!=null) {
			List<PropertyInfo>? properties = 
				MyObject.GetType().GetProperties()
						.Where(p => p.GetCustomAttribute(typeof(DBFieldAttribute)) != null)
						.ToList();

			if ((properties != null) && reader.HasRows && reader.FieldCount > 0) {
				if (mustReadNextRecord)
					reader.Read();
				reader.GetColumnSchema().ToList().ForEach(c => {
					try {
						// Columns are matched by exact, case-sensitive name. A column with no
						// matching property, or with several, is skipped, as is a value that
						// SetValue rejects.
						var field =
							properties
								.Single(p => p.DBField()!.FieldName == c.ColumnName);
						// A NULL column leaves the property's current value in place.
						if ((field != null) && (reader[c.ColumnName] != DBNull.Value))
							field.SetValue(MyObject, reader[c.ColumnName]);
					} catch {
					}
				});
			}
		}
	}
	private static DBFieldAttribute? DBField(this PropertyInfo property) {
		return (DBFieldAttribute?)property.GetCustomAttribute(typeof(DBFieldAttribute));
	}
}
