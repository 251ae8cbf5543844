/*
 * Runs a fixed series of diagnostic queries against one Oracle connection for a hotel and gathers
 * the results into a facts object. Collect calls each step through Timed, which records a duration
 * for every step, including one that throws. A read-contract failure is stored as facts and the
 * remaining steps still run. Any other step's exception leaves Collect, so the later steps do not
 * run and no facts are returned. Every command is created with named binding and the same timeout,
 * and the sample step times each detail batch separately.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using RaldeNo.Services.Integrator.Integration.Extractors;

namespace RaldeNo.Services.Integrator.Integration.Diagnostics
{
	public sealed class OracleDiagnosticQueries : IOracleDiagnosticQueries
	{
		/// <summary>
		/// Tables whose INSERT and UPDATE grants ReadPrivileges checks; owned tables are exempt.
		/// </summary>
		private static readonly string[] ExportWriteTables = new[]
		{
			"PESSOA",
			"PESSOAFISICA",
			"HOSPEDE",
			"DOCPESSOA",
			"ENDPESS",
			"TELENDPESS"
		};

		private readonly OracleConnection _connection;
		private readonly int _timeoutSeconds;

		public OracleDiagnosticQueries(
			OracleConnection connection,
			int timeoutSeconds)
		{
			_connection = connection;
			// A zero or negative timeout falls back to 120 seconds.
			_timeoutSeconds = timeoutSeconds > 0 ? timeoutSeconds : 120;
		}

		public TotvsCmOracleDiagnosticFacts Collect(
			int hotelId,
			DateTime? checkpointUtc,
			int sampleSize)
		{
			var facts = new TotvsCmOracleDiagnosticFacts();
			// A null checkpoint becomes the current UTC time, and the same value feeds both the
			// timezone and the incremental steps.
			var checkpoint = checkpointUtc ?? DateTime.UtcNow;
			// The label "contrato de leitura" is the exact string Timed matches to swallow errors,
			// so renaming it here makes a read-contract failure stop Collect.
			Timed(facts, "contrato de leitura", () => ProbeReadContract(facts, hotelId));
			Timed(facts, "unidade hoteleira", () => LookupHotel(facts, hotelId));
			Timed(facts, "reservas por hotel", () => CountByHotel(facts, hotelId));
			Timed(facts, "fuso horário", () => ReadTimezone(facts, checkpoint));
			Timed(facts, "carga inicial", () => CountInitialLoad(facts, hotelId));
			Timed(facts, "incremental", () => CountIncremental(facts, hotelId, checkpoint));
			Timed(facts, "detalhes da amostra", () => ReadSample(facts, hotelId, sampleSize));
			Timed(facts, "privilégios de escrita", () => ReadPrivileges(facts));
			return facts;
		}

		private void ProbeReadContract(TotvsCmOracleDiagnosticFacts facts, int hotelId)
		{
			using (var command = CreateCommand(TotvsCmOracleDiagnosticSql.ReadContractProbe))
			{
				AddHotelId(command, hotelId);
				// The reader is opened and disposed without reading rows; reaching the next line
				// means the query executed, which is all this probe records.
				using (command.ExecuteReader()) { }
				facts.ReadContractValid = true;
			}
		}

		private void LookupHotel(TotvsCmOracleDiagnosticFacts facts, int hotelId)
		{
			using (var command = CreateCommand(TotvsCmOracleDiagnosticSql.LookupHotel))
			{
				AddHotelId(command, hotelId);
				using (var reader = command.ExecuteReader())
				{
					if (!reader.Read())
					{
						// With no row the hotel name is left as it was.
						facts.HotelExists = false;
						return;
					}
					facts.HotelExists = true;
					facts.HotelName = reader.IsDBNull(1)
						? null
						: Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture);
				}
			}
		}

		private void CountByHotel(TotvsCmOracleDiagnosticFacts facts, int hotelId)
		{
			// No hotel parameter is bound: the query lists every hotel, and the configured hotel's
			// count is set only if its id appears among the rows.
			using (var command = CreateCommand(TotvsCmOracleDiagnosticSql.ReservationsByHotel))
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					var id = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
					var count = Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture);
					facts.ReservationsByHotel.Add(new HotelReservationCount
					{
						HotelId = id,
						ReservationCount = count
					});
					if (id == hotelId)
					{
						facts.ConfiguredHotelReservationCount = count;
					}
				}
			}
		}

		private void ReadTimezone(TotvsCmOracleDiagnosticFacts facts, DateTime checkpointUtc)
		{
			using (var command = CreateCommand(TotvsCmOracleDiagnosticSql.Timezone))
			{
				AddDate(command, "checkpointUtc", checkpointUtc);
				using (var reader = command.ExecuteReader())
				{
					// With no row every timezone fact stays unset.
					if (!reader.Read())
					{
						return;
					}
					facts.OracleSysDate = SafeString(reader, 0);
					facts.OracleSysTimestamp = SafeString(reader, 1);
					facts.SessionTimeZone = SafeString(reader, 2);
					facts.CheckpointInSessionZone = SafeString(reader, 3);
				}
			}
		}

		private void CountInitialLoad(TotvsCmOracleDiagnosticFacts facts, int hotelId)
		{
			using (var command = CreateCommand(TotvsCmOracleDiagnosticSql.InitialLoadCount))
			{
				AddHotelId(command, hotelId);
				facts.InitialLoadCount = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
			}
			using (var command = CreateCommand(TotvsCmOracleDiagnosticSql.InitialLoadByStatus))
			{
				AddHotelId(command, hotelId);
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// Rows with a null status are skipped, and the indexer overwrites, so a
						// repeated status keeps its last count.
						if (!reader.IsDBNull(0))
						{
							var status = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
							var count = Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture);
							facts.InitialLoadByStatus[status] = count;
						}
					}
				}
			}
		}

		private void CountIncremental(
			TotvsCmOracleDiagnosticFacts facts,
			int hotelId,
			DateTime checkpointUtc)
		{
			using (var command = CreateCommand(TotvsCmOracleDiagnosticSql.IncrementalCount))
			{
				AddHotelId(command, hotelId);
				AddDate(command, "sinceUtc", checkpointUtc);
				facts.IncrementalCount = Convert.ToInt64(
					command.ExecuteScalar(),
					CultureInfo.InvariantCulture);
			}
		}

		private void ReadSample(
			TotvsCmOracleDiagnosticFacts facts,
			int hotelId,
			int sampleSize)
		{
			// Sample ids are read first and their details are then fetched in batches of
			// ReservationDetailBatchSize; with 5 ids and a size of 2, offsets 0, 2 and 4 give
			// batches of 2, 2 and 1 and three batch timings.
			var ids = new List<string>();
			using (var command = CreateCommand(TotvsCmOracleDiagnosticSql.SampleReservationIds))
			{
				AddHotelId(command, hotelId);
				command.Parameters.Add(new OracleParameter(
					"sampleSize",
					OracleDbType.Int32) { Value = sampleSize });
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						if (!reader.IsDBNull(0))
						{
							ids.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture));
						}
					}
				}
			}
			// No sample ids means no detail queries and no batch timings.
			if (ids.Count == 0)
			{
				return;
			}

			var batchNumber = 0;
			for (var offset = 0; offset < ids.Count; offset += TotvsCmOracleSyncAdapter.ReservationDetailBatchSize)
			{
				batchNumber++;
				var batch = ids.Skip(offset).Take(TotvsCmOracleSyncAdapter.ReservationDetailBatchSize).ToList();
				// Placeholders such as ":reservationId0,:reservationId1" are spliced into the SQL
				// and must match the parameter names added below, because binding is by name.
				var binds = string.Join(",", Enumerable.Range(0, batch.Count).Select(i => ":reservationId" + i));
				// Each batch timing covers command creation, execution and reading every row.
				var stopwatch = Stopwatch.StartNew();
				using (var command = CreateCommand(TotvsCmOracleDiagnosticSql.FormatSampleDetails(binds)))
				{
					AddHotelId(command, hotelId);
					for (var i = 0; i < batch.Count; i++)
					{
						command.Parameters.Add(new OracleParameter(
							"reservationId" + i,
							OracleDbType.Varchar2) { Value = batch[i] });
					}
					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							facts.SampleGuests.Add(ReadGuest(reader));
						}
					}
				}
				stopwatch.Stop();
				facts.QueryTimings.Add(new TimedQuery
				{
					Name = "detalhes da amostra lote " + batchNumber,
					Duration = stopwatch.Elapsed
				});
			}
		}

		private void ReadPrivileges(TotvsCmOracleDiagnosticFacts facts)
		{
			// Owned tables need no grants; both sets compare case-insensitively.
			var ownedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			using (var command = CreateCommand(TotvsCmOracleDiagnosticSql.OwnedExportTables))
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					ownedTables.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture));
				}
			}

			var grants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			using (var command = CreateCommand(TotvsCmOracleDiagnosticSql.WritePrivileges))
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					var table = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
					var privilege = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture);
					// Grants are keyed as "TABLE PRIVILEGE", e.g. "HOSPEDE INSERT", the same form
					// looked up below.
					grants.Add(table + " " + privilege);
				}
			}

			// Each non-owned table reports INSERT and UPDATE separately, so HOSPEDE granted only
			// INSERT adds "HOSPEDE UPDATE".
			foreach (var table in ExportWriteTables)
			{
				if (ownedTables.Contains(table))
				{
					continue;
				}
				if (!grants.Contains(table + " INSERT"))
				{
					facts.MissingWritePrivileges.Add(table + " INSERT");
				}
				if (!grants.Contains(table + " UPDATE"))
				{
					facts.MissingWritePrivileges.Add(table + " UPDATE");
				}
			}
		}

		/// <summary>
		/// Reads one guest row by fixed ordinals, so the column order of the sample-details query
		/// must not change.
		/// </summary>
		private static DiagnosticGuestRow ReadGuest(OracleDataReader reader)
		{
			var documentNumber = SafeString(reader, 9);
			var cellularPhone = SafeString(reader, 13);
			var anyPhone = SafeString(reader, 14);
			var residentialAddressId = SafeInt64(reader, 16);
			var validResidentialAddressCount = SafeInt64(reader, 17);
			SafeInt64(reader, 18);
			var commercialAddressId = SafeInt64(reader, 20);
			var billingAddressId = SafeInt64(reader, 21);
			var cellularPhoneCount = SafeInt64(reader, 22);
			var residentialTypeAddressCount = SafeInt64(reader, 23);

			// Absent when the residential id is null or not positive; otherwise Valid if at least
			// one valid residential address is counted, else Broken, e.g. id 42 with count 0 gives
			// Broken.
			AddressPointerState pointer;
			if (!residentialAddressId.HasValue || residentialAddressId.Value <= 0)
			{
				pointer = AddressPointerState.Absent;
			}
			else
			{
				pointer = validResidentialAddressCount.GetValueOrDefault() > 0
					? AddressPointerState.Valid
					: AddressPointerState.Broken;
			}
			// Shared only for a Valid pointer whose id equals the commercial or billing address
			// id, e.g. residential 42 and billing 42.
			var sharedPointer = pointer == AddressPointerState.Valid &&
				residentialAddressId.HasValue &&
				((commercialAddressId.HasValue && commercialAddressId.Value == residentialAddressId.Value) ||
				 (billingAddressId.HasValue && billingAddressId.Value == residentialAddressId.Value));

			return new DiagnosticGuestRow
			{
				ReservationId = SafeString(reader, 0),
				RoomNumber = SafeString(reader, 1),
				CheckInExpected = SafeDate(reader, 2),
				CheckOutExpected = SafeDate(reader, 3),
				Status = SafeInt(reader, 4) ?? 99,
				GuestId = SafeString(reader, 5),
				IsPrincipal = string.Equals(SafeString(reader, 6), "S", StringComparison.OrdinalIgnoreCase),
				FirstName = SafeString(reader, 7),
				LastName = SafeString(reader, 8),
				DocumentNumber = documentNumber,
				DocumentTypePmsCode = SafeInt(reader, 10),
				Birthdate = SafeDate(reader, 11),
				Email = SafeString(reader, 12),
				Phone = !string.IsNullOrWhiteSpace(cellularPhone) ? cellularPhone : anyPhone,
				PhoneFromCellular = !string.IsNullOrWhiteSpace(cellularPhone),
				HotelId = SafeString(reader, 15),
				ResidentialPointer = pointer,
				HasResidentialTypeMatch = residentialTypeAddressCount.GetValueOrDefault() > 0,
				ResidentialSharedWithOtherPurpose = sharedPointer,
				HasCellularPhoneLine = cellularPhoneCount.GetValueOrDefault() > 0
			};
		}

		/// <summary>
		/// The timing is added in finally, so a failing step still gets an entry before its
		/// exception either propagates or, for the read contract, is stored.
		/// </summary>
		private void Timed(
			TotvsCmOracleDiagnosticFacts facts,
			string name,
			Action action)
		{
			var stopwatch = Stopwatch.StartNew();
			try
			{
				action();
			}
			catch (Exception ex)
			{
				if (name == "contrato de leitura")
				{
					facts.ReadContractValid = false;
					facts.ReadContractError = ex.Message;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				stopwatch.Stop();
				facts.QueryTimings.Add(new TimedQuery
				{
					Name = name,
					Duration = stopwatch.Elapsed
				});
			}
		}

		private OracleCommand CreateCommand(string sql)
		{
			var command = _connection.CreateCommand();
			// Named binding lets parameters be added in any order relative to their placeholders
			// in the SQL text.
			command.BindByName = true;
			command.CommandText = sql;
			command.CommandTimeout = _timeoutSeconds;
			return command;
		}

		private static void AddHotelId(OracleCommand command, int hotelId)
		{
			command.Parameters.Add(new OracleParameter("hotelId", OracleDbType.Decimal) { Value = hotelId });
		}

		/// <summary>
		/// Bound as OracleDbType.Date, so the value is sent to the second.
		/// </summary>
		private static void AddDate(OracleCommand command, string name, DateTime value)
		{
			command.Parameters.Add(new OracleParameter(name, OracleDbType.Date) { Value = value });
		}

		/// <summary>
		/// Blank or whitespace values become null; other values are trimmed.
		/// </summary>
		private static string SafeString(OracleDataReader reader, int ordinal)
		{
			if (reader.IsDBNull(ordinal))
			{
				return null;
			}
			var value = Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
			return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
		}

		private static int? SafeInt(OracleDataReader reader, int ordinal)
		{
			return reader.IsDBNull(ordinal)
				? (int?)null
				: Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
		}

		private static long? SafeInt64(OracleDataReader reader, int ordinal)
		{
			return reader.IsDBNull(ordinal)
				? (long?)null
				: Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
		}

		private static DateTime? SafeDate(OracleDataReader reader, int ordinal)
		{
			return reader.IsDBNull(ordinal)
				? (DateTime?)null
				: Convert.ToDateTime(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
		}
	}
}
