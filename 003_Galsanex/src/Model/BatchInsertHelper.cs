using System.Text;
using Newtonsoft.Json.Linq;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;

namespace Galsanex.Model;

public static class BatchInsertHelper
{
	/// <summary>
	/// Lazily yields consecutive chunks of at most maxLength, with the last one possibly shorter.
	/// An empty source yields nothing.
	/// </summary>
	public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> source, int maxLength)
	{
		if (source == null)
		{
			throw new ArgumentNullException(nameof(source));
		}

		if (maxLength <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(maxLength));
		}

		using var enumerator = source.GetEnumerator();
		var subList = new List<T>(maxLength);

		while (enumerator.MoveNext())
		{
			subList.Add(enumerator.Current);

			if (subList.Count == maxLength)
			{
				yield return subList;
				// A new list rather than Clear, because the chunk just yielded is still held by
				// the caller.
				subList = new List<T>(maxLength);
			}
		}//while

		if (subList.Count > 0)
		{
			yield return subList;
		}//if
	}//Split()

	/// <summary>
	/// This setting limits the number of fields per entity in an upsert operation.
	/// SQLite has a hard limit of 999 fields per query. Prepared statements add
	/// some overhead per field. We add 1 because we have an id property that is not
	/// mentioned in the upsert columns.
	/// <para>
	/// Also, the addendum adds 3 fields per query. Our primary concern against
	/// hitting this limit, then is tables with a large number of fields. The
	/// property bag totals &lt; 30. Clients are guided to &lt; 100 fields per
	/// table. Therefore, hitting this limit should be rare.
	/// </para>
	/// </summary>
	private const int MaxFields = 800;

	public static async Task BatchInsert(this DataStorage store, string tableName, IEnumerable<JObject> toInsert)
	{
		// The column set comes from the first item only. First throws on empty input, and
		// properties found only on later items are not inserted.
		var items = toInsert.ToList();
		var columns = items.First().Properties().ToArray();

		// All batches share one transaction. COMMIT is reached only if every batch succeeds, and
		// an exception skips it.
		await store.ExecuteQueryAsync(tableName, "BEGIN TRANSACTION", null);

		try
		{
			// Column names are bracket-quoted with "]" doubled. OR IGNORE silently skips rows that
			// violate a constraint.
			var sqlBase = $@"INSERT OR IGNORE INTO {tableName} ({string.Join(", ", columns.Select(c => c.Name).Select(s => "[" + s.Replace("]", "]]") + "]"))}) VALUES ";
			// For example, 20 columns gives 800 / 20 = 40 rows per statement, using 800 parameters.
			var batchSize = ValidateParameterCount(columns.Length);
			foreach (var subset in items.Split(batchSize))
			{
				var sql = new StringBuilder(sqlBase);
				var parameters = new Dictionary<string, object?>();

				foreach (var item in subset)
				{
					AppendInsertValuesSql(sql, parameters, columns, item);
					sql.Append(",");
				}//foreach

				// Strips the trailing comma left after the last row. Parameters are empty only when
				// there are no columns.
				if (parameters.Any())
				{
					sql.Remove(sql.Length - 1, 1);
					await store.ExecuteQueryAsync(tableName, sql.ToString(), parameters);
				}//if
			}//foreach

			await store.ExecuteQueryAsync(tableName, "COMMIT TRANSACTION", null);
		}
		catch
		{
			await store.ExecuteQueryAsync(tableName, "ROLLBACK TRANSACTION", null);
			throw;
		}
	}//BatchInsert()

	private static int ValidateParameterCount(int parametersCount)
	{
		int batchSize = MaxFields / parametersCount;
		// More than 800 columns would allow zero rows per statement, so the insert is rejected
		// instead.
		if (batchSize == 0)
		{
			throw new InvalidOperationException($"The number of fields per entity in an upsert operation is limited to {MaxFields}.");
		}

		return batchSize;
	}//ValidateParameterCount()

	private static void AppendInsertValuesSql(StringBuilder sql, Dictionary<string, object?> parameters, IEnumerable<JProperty> columns, JObject item)
	{
		sql.Append("(");
		int count = 0;
		foreach (var column in columns)
		{
			if (count > 0)
			{
				sql.Append(",");
			}//if

			sql.Append(AddParameter(item, parameters, column));
			count++;
		}//foreach

		sql.Append(")");
	}//AppendInsertValuesSql()

	private static string AddParameter(JObject item, Dictionary<string, object?> parameters, JProperty column)
	{
		var jToken = item.GetValue(column.Name, StringComparison.OrdinalIgnoreCase);
		// Every value is sent as text. A missing property or a JSON null is sent as NULL.
		var value = jToken == null || jToken.Type == JTokenType.Null ? null : jToken.ToString();
		return CreateParameter(parameters, value!);
    }//AddParameter()

    private static string CreateParameter(Dictionary<string, object?> parameters, object value)
	{
		// Names run @p0, @p1 and so on, and are unique within one statement's dictionary.
		string parameterName = "@p" + parameters.Count.ToString();
		parameters[parameterName] = value;

		return parameterName;
	}//CreateParameter()
}//class
