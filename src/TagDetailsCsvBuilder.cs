/*
 * Builds a CSV export of tags and returns it as a byte array. CreateCsv first scans every tag's
 * property keys to collect extra columns. It then writes a header of the fixed columns followed by
 * those keys, and one record per tag through AddTagRecord. AddTagRecord reads each tag's current
 * value and aggregates from the Redis database passed to the constructor.
 */
using CsvHelper;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using StackExchange.Redis;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using NationalInstruments.Skyline.MessageBus.Auth;

namespace NationalInstruments.Skyline.TagIngestion
{
	public class TagDetailsCsvBuilder
	{
		private IDatabase _redisDb;
		/// <summary>
		/// Thirteen fixed columns; AddTagRecord writes its first thirteen fields in this same
		/// order, so renaming, adding or moving one here needs the matching WriteField change.
		/// </summary>
		private List<string> _staticFields = new List<string>()
		{
			"Path", "Workspace", "Type", "Last Updated", "Current Value", "Min", "Max", "Mean", "Count",
            "Retention", "Retention Max Count", "Retention Days", "Keywords"
		};
		/// <summary>
		/// Gives each property key a single column in sorted order; the header and every record
		/// both iterate this set, which keeps cells under the right heading.
		/// </summary>
		private SortedSet<string> _dynamicFields = new SortedSet<string>();
		/// <summary>
		/// Property keys that never become dynamic columns.
		/// </summary>
		private List<string> _firstClassProperties = new List<string> { "nitagRetention", "nitagMaxHistoryCount", "nitagHistoryTTLDays" };

        public TagDetailsCsvBuilder(IDatabase redisDb)
        {
            _redisDb = redisDb;
        }

        public byte[] CreateCsv(IEnumerable<Tag> tags, AuthResult authResult)
		{
			//Get all properties from the tags
			foreach (var tag in tags)
			{
				if (tag.Properties != null)
				{
					foreach (var property in tag.Properties)
					{
						if (!_firstClassProperties.Contains(property.Key))
						{
							_dynamicFields.Add(property.Key);
						}
					}
				}
			}

			//Create csv
			using (MemoryStream csvmemStream = new MemoryStream())
			using (StreamWriter csvStreamWriter = new StreamWriter(csvmemStream))
			using (CsvWriter csvWriter = new CsvWriter(csvStreamWriter))
			{
				//Add header row
				var allHeaderFields = _staticFields.Concat(_dynamicFields);
				AddHeader(csvWriter, allHeaderFields);

				//Write the values csv
				AuthWorkspace lastTagWorkspace = null;
				var lastTagWorkspaceName = string.Empty;
				foreach (var tag in tags)
				{
					// Resolves the workspace only when it differs from the previous tag's, so a
					// run of tags in one workspace costs one GetWorkspace call.
					if (tag.Workspace != lastTagWorkspace?.Id)
					{
						lastTagWorkspace = authResult.GetWorkspace(tag.Workspace);
						// Uses the workspace name, falls back to its id when the name is null or
						// empty, and to an empty string when the workspace is not found.
						lastTagWorkspaceName = (string.IsNullOrEmpty(lastTagWorkspace?.Name) ? lastTagWorkspace?.Id : lastTagWorkspace.Name) ?? string.Empty;
					}
					AddTagRecord(csvWriter, tag, lastTagWorkspaceName);
				}
				// The CSV writer and the stream writer are flushed in turn so buffered text
				// reaches the memory stream before ToArray copies it; without this the output can
				// be cut short.
				csvWriter.Flush();
				csvStreamWriter.Flush();
				csvmemStream.Flush();

				return csvmemStream.ToArray();
			}
		}

		private void AddTagRecord(CsvWriter csvWriter, Tag tag, string workspaceName)
		{
			// Ends the previous row before this tag's fields; for the first tag that row is the
			// header.
			csvWriter.NextRecord();

			var tagCurrentValues = TagUtility.GetCurrentValues(_redisDb, tag, true);

			csvWriter.WriteField(tag.Path);
			csvWriter.WriteField(workspaceName);
			csvWriter.WriteField(tag.Type.ToString());
			// 12-hour clock with an AM/PM designator in invariant culture; the cell is empty when
			// no current values were returned.
			csvWriter.WriteField(tagCurrentValues?.Current.Timestamp.ToString("MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture) ?? string.Empty);
			csvWriter.WriteField(tagCurrentValues?.Current.Value.Value ?? string.Empty);
			csvWriter.WriteField(tagCurrentValues?.Aggregates?.Min ?? string.Empty);
			csvWriter.WriteField(tagCurrentValues?.Aggregates?.Max ?? string.Empty);			
			csvWriter.WriteField(GetAverageValueAsString(tagCurrentValues, tag.Type));
			csvWriter.WriteField(tagCurrentValues?.Aggregates?.Count.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
			csvWriter.WriteField(tag.RetentionType.ToString());
			// Only one of the two retention-limit columns is filled, chosen by RetentionType; the
			// other is written empty.
			csvWriter.WriteField(tag.RetentionType == RetentionType.Count ? tag.MaxHistoryCountOrDefault.ToString(CultureInfo.InvariantCulture) : string.Empty);
			csvWriter.WriteField(tag.RetentionType == RetentionType.Days ? tag.RetentionDaysOrDefault.ToString(CultureInfo.InvariantCulture) : string.Empty);
			// A comma-joined keyword list is one field, which the CSV writer quotes because it
			// contains the delimiter.
			csvWriter.WriteField(string.Join(",", tag.Keywords ?? new List<string>()));

			//Write the dynamic fields
			foreach (var df in _dynamicFields)
			{
				// A tag without this key still gets an empty cell, so later columns stay aligned.
				if (tag.Properties != null && tag.Properties.TryGetValue(df, out string fieldVal))
				{
					csvWriter.WriteField(fieldVal);
				}
				else
				{
					csvWriter.WriteField(string.Empty);
				}
			}
		}

		private void AddHeader(CsvWriter csvWriter, IEnumerable<string> headerFields)
		{
			foreach (var field in headerFields)
			{
				csvWriter.WriteField(field);
			}
		}

		private string GetAverageValueAsString(CurrentValues currentValues, DataType tagType)
        {
			var agg = currentValues?.Aggregates;
			// Only the numeric types (Double, Int, UInt64) have a mean. "G17" keeps full double precision, for example 0.1 is
			// written as 0.10000000000000001.
			if (tagType.IsNumericType())
			{
				return agg?.Avg.ToString("G17", CultureInfo.InvariantCulture) ?? string.Empty;
			}
			return string.Empty;
        }
	}
}
