/*
 * Exports guests by appending one fixed-width HOS line per guest to INTFRONT.TXT in the configured
 * output folder. It then reports each guest's outcome back through PmsExportAckClient. All
 * reservation fetch methods end in an empty list, so this adapter only sends data. A line is
 * logged as sent only after the file write succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;
using RaldeNo.Services.Integrator.Integration.Interfaces;
using RaldeNo.Services.Integrator.Services;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Adapter TXT (INTFRONT.TXT) segundo a especificação TXT env. front.
    /// Grava em OutputPath/INTFRONT.TXT no layout HOS de 670 caracteres.
    /// </summary>
    public class TxtPmsSyncAdapter : IPmsSyncAdapter
    {
        private readonly Company _company;
        private readonly string _outputPath;
        private readonly string _sendFileName;

        public TxtPmsSyncAdapter(Company company)
        {
            _company = company;
            // Falls back to the application base directory when the company, its configuration or
            // OutputPath is null or empty.
            _outputPath = string.IsNullOrEmpty(company?.IntegrationConfiguration?.OutputPath)
                ? AppDomain.CurrentDomain.BaseDirectory
                : company.IntegrationConfiguration.OutputPath;

            _sendFileName = "INTFRONT.TXT";
        }

        public IEnumerable<PmsReservationPayload> FetchReservationsSince(DateTime sinceUtc)
        {
            // sinceUtc is ignored; no reservations are read from the TXT side.
            return new List<PmsReservationPayload>();
        }

        public IEnumerable<PmsReservationPayload> FetchReservationsSince(DateTime sinceUtc, string correlationId)
        {
            return FetchReservationsSince(sinceUtc);
        }

        public IEnumerable<PmsReservationPayload> FetchRelevantReservations(string correlationId)
        {
            return FetchReservationsSince(DateTime.MinValue, correlationId);
        }

        public void ExportGuests(List<PmsGuestExportPayload> guests, int pmsType)
        {
            // Generates a 32-character hex correlation id for callers that give none.
            ExportGuests(guests, pmsType, Guid.NewGuid().ToString("N"));
        }

        public void ExportGuests(List<PmsGuestExportPayload> guests, int pmsType, string correlationId)
        {
            // Each guest is handled on its own: a formatting or write failure only marks that
            // guest's ack, and the loop goes on.
            foreach (var guest in guests)
            {
                // A fresh ack per guest; registration ids of zero or less are sent as null, and
                // the mappings list starts empty.
                var ack = new PmsExportAckPayload
                {
                    ReservationId = guest.ReservationId,
                    GuestRegistrationId = guest.GuestRegistrationId <= 0 ? (int?)null : guest.GuestRegistrationId,
                    DiscoveredMappings = new List<PmsLocalityMappingPayload>()
                };

                try
                {
                    ErrorsLogger.Log($"[GuestExport][TXT][{correlationId}] Reserva {guest.ReservationId} | PmsReservationId={guest.PmsReservationId} | PmsGuestId={guest.PmsGuestId}");
                    var line = TxtHosLineFormatter.Format(guest);
                    // AppendLineToSendFile catches its own exceptions, so a write failure shows up
                    // here as false and gives FILE_WRITE_ERROR. Exceptions from formatting reach
                    // the catch below and give PMS_ERROR.
                    if (!AppendLineToSendFile(line))
                    {
                        ack.Success = false;
                        ack.ErrorCode = "FILE_WRITE_ERROR";
                        ack.ErrorMessage = "Falha ao gravar linha HOS em INTFRONT.TXT";
                    }
                    else
                    {
                        LineLogger.LogLine(line, Integration.Entities.TypeMessage.Sent);
                        ack.Success = true;
                    }
                }
                catch (Exception ex)
                {
                    ErrorsLogger.LogError(nameof(TxtPmsSyncAdapter), $"[GuestExport][{correlationId}] Erro ao exportar reserva {guest.ReservationId}", ex);
                    ack.Success = false;
                    ack.ErrorCode = "PMS_ERROR";
                    ack.ErrorMessage = ex.Message;
                }

                // Placed after the try/catch, so an ack is posted for success and failure alike.
                PmsExportAckClient.PostAck(pmsType, ack, correlationId);
            }
        }

        private bool AppendLineToSendFile(string line)
        {
            // FileMode.Append creates the file when it does not exist yet.
            var filePath = Path.Combine(_outputPath, _sendFileName);
            Stream stream = null;
            try
            {
                // Abre com FileShare.None = bloqueio exclusivo durante a gravação.
                stream = File.Open(filePath, FileMode.Append, FileAccess.Write, FileShare.None);
                // ISO-8859-1 writes one byte per character, so a HOS line's byte count equals its
                // length plus the line break. Characters outside that set cannot be written as
                // themselves.
                var writer = new StreamWriter(stream, Encoding.GetEncoding("iso-8859-1"));
                writer.WriteLine(line);
                writer.Flush();
                writer.Close();
                return true;
            }
            catch (Exception ex)
            {
                ErrorsLogger.LogError("TXT HOS", $"Falha ao gravar linha: {line}", ex);
                return false;
            }
            finally
            {
                // Closes the stream when an exception came before writer.Close; after a successful
                // write the stream is already closed and this second close does nothing.
                stream?.Close();
            }
        }
    }
}
