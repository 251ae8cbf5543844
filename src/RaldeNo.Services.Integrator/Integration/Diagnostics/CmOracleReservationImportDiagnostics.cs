/*
 * Collects the distinct reservation ids from a reader whose column 0 holds the id and, when a
 * checkpoint is given, logs the Oracle clock once and then one line per row comparing the event
 * time with the database boundary and the database's current time. Column 1 is the origin, 2 the
 * event date, 3 the Oracle boundary, 4 the database's current time, 5 and 6 the database and
 * session zones, and 7 the database timestamp. With a null checkpoint it only collects ids and
 * logs nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace RaldeNo.Services.Integrator.Integration.Diagnostics
{
	internal static class CmOracleReservationImportDiagnostics
	{
		internal static HashSet<string> ReadIds(
			IDataReader reader,
			DateTime? sinceUtc,
			int hotelId,
			string correlationId,
			Action<string> log,
			out int rawCount)
		{
			// Ids are trimmed and compared case-insensitively, but rawCount counts every row with
			// a non-null id, so "A1" and "a1 " give rawCount 2 and one id.
			var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			rawCount = 0;
			var writtenBoundary = false;
			while (reader.Read())
			{
				// Null ids are skipped before rawCount is incremented, so they count nowhere.
				if (reader.IsDBNull(0))
				{
					continue;
				}
				var reservationId = reader.GetValue(0).ToString().Trim();
				rawCount++;
				ids.Add(reservationId);
				if (!sinceUtc.HasValue)
				{
					continue;
				}
				var eventAt = ReadDate(reader, 2);
				var oracleBoundary = ReadDate(reader, 3);
				var oracleNow = ReadDate(reader, 4);
				// The clock header is written once per call, taken from the first row with a
				// non-null id; an empty reader logs nothing.
				if (!writtenBoundary)
				{
					log(string.Format(CultureInfo.InvariantCulture, "[ReservaImport][{0}] Relógio Oracle | IDHOTEL={1} | CheckpointUtc={2:O} | LimiteOracle={3} | AgoraBanco={4} | TimestampBanco={5} | FusoSessao={6} | FusoBanco={7} | AgoraServicoUtc={8:O}",
						correlationId, hotelId, sinceUtc.Value, FormatDate(oracleBoundary), FormatDate(oracleNow), ReadText(reader, 7), ReadText(reader, 5), ReadText(reader, 6), DateTime.UtcNow));
					writtenBoundary = true;
				}
				// The difference is event time minus column 3 in seconds, e.g. an event at
				// 10:00:05 against a boundary of 10:00:00 logs "5"; either side being null logs
				// "(indisponível)".
				log(string.Format(CultureInfo.InvariantCulture, "[ReservaImport][{0}] Seleção incremental | IDHOTEL={1} | ReservaPms={2} | Origem={3} | DataEvento={4} | LimiteOracle={5} | EventoAFrenteDoBanco={6} | DiferencaEventoLimiteSegundos={7}",
					correlationId,
					hotelId,
					reservationId,
					ReadText(reader, 1),
					FormatDate(eventAt),
					FormatDate(oracleBoundary),
					eventAt.HasValue && oracleNow.HasValue ? (eventAt.Value > oracleNow.Value).ToString() : "(indisponível)",
					eventAt.HasValue && oracleBoundary.HasValue ? (eventAt.Value - oracleBoundary.Value).TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture) : "(indisponível)"));
			}
			return ids;
		}

		private static DateTime? ReadDate(IDataReader reader, int ordinal)
		{
			return reader.IsDBNull(ordinal) ? (DateTime?)null : reader.GetDateTime(ordinal);
		}

		private static string ReadText(IDataReader reader, int ordinal)
		{
			return reader.IsDBNull(ordinal) ? "(indisponível)" : reader.GetValue(ordinal).ToString();
		}

		/// <summary>
		/// Drops fractional seconds and carries no zone, so log values compare only to the second.
		/// </summary>
		private static string FormatDate(DateTime? value)
		{
			return value.HasValue
				? value.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
				: "(indisponível)";
		}
	}
}
