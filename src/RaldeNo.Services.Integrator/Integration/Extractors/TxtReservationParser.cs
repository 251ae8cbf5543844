/*
 * Turns one fixed-width RSV line into a PmsReservationPayload with its guest. TryParse checks, in
 * order, blank input, minimum length, the operation code, both PMS ids, the two stay dates and the
 * status. It stops at the first failure with a message in error and a null payload. Only after all
 * checks pass does it cut out the other fields. The constants are zero-based offsets read through
 * TxtFieldFormatter.SubstringField.
 */
using System;
using System.Globalization;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Parser de linhas RSV do INTFRONT.TXT (layout 272 chars, env. front).
    /// </summary>
    public static class TxtReservationParser
    {
        /// <summary>
        /// Each offset is the previous one plus that field's width: 0+3=3, 3+20=23, 23+2=25,
        /// 25+20=45, 45+6=51, and so on. Nationality starts at 242 and, with 30 characters, ends at
        /// 272.
        /// </summary>
        private const int Op = 0;
        private const int PmsReservationId = 3;
        private const int Status = 23;
        private const int PmsGuestId = 25;
        private const int Room = 45;
        private const int CheckIn = 51;
        private const int CheckOut = 61;
        private const int FirstName = 71;
        private const int LastName = 101;
        private const int DocType = 131;
        private const int DocNumber = 132;
        private const int Birthdate = 152;
        private const int Email = 162;
        private const int Phone = 222;
        private const int Nationality = 242;

        public static bool TryParse(string line, out PmsReservationPayload payload, out string error)
        {
            payload = null;
            error = null;
            if (string.IsNullOrWhiteSpace(line))
            {
                error = "Linha vazia.";
                return false;
            }

            // Only a minimum length is enforced; characters beyond RsvLineLength are ignored.
            if (line.Length < TxtProtocolLayouts.RsvLineLength)
            {
                error = $"Linha RSV com {line.Length} caracteres; esperado {TxtProtocolLayouts.RsvLineLength}.";
                return false;
            }

            // Trimmed and compared ignoring case, so 'rsv' is accepted.
            if (!string.Equals(TxtFieldFormatter.SubstringField(line, Op, 3).Trim(), TxtProtocolLayouts.OpRsv, StringComparison.OrdinalIgnoreCase))
            {
                error = "Operação não é RSV.";
                return false;
            }

            // TrimField gives an empty string for an all-space field, so the IsNullOrEmpty checks
            // below reject blank ids as well as null ones.
            var pmsReservationId = TxtFieldFormatter.TrimField(TxtFieldFormatter.SubstringField(line, PmsReservationId, 20));
            var pmsGuestId = TxtFieldFormatter.TrimField(TxtFieldFormatter.SubstringField(line, PmsGuestId, 20));
            if (string.IsNullOrEmpty(pmsReservationId))
            {
                error = "Id reserva PMS obrigatório.";
                return false;
            }

            if (string.IsNullOrEmpty(pmsGuestId))
            {
                error = "Id hóspede PMS obrigatório.";
                return false;
            }

            DateTime? checkIn;
            // Both stay dates are required and must match yyyy-MM-dd exactly, so an impossible
            // month or a blank field rejects the whole line.
            if (!TryParseDate(TxtFieldFormatter.SubstringField(line, CheckIn, 10), out checkIn))
            {
                error = "Data check-in inválida.";
                return false;
            }

            DateTime? checkOut;
            if (!TryParseDate(TxtFieldFormatter.SubstringField(line, CheckOut, 10), out checkOut))
            {
                error = "Data check-out inválida.";
                return false;
            }

            int statusValue;
            // The two characters are trimmed first, so ' 5' parses to 5, while a blank status
            // rejects the line.
            if (!int.TryParse(TxtFieldFormatter.SubstringField(line, Status, 2).Trim(), out statusValue))
            {
                error = "Status da reserva inválido.";
                return false;
            }

            DateTime? birthdate;
            // An empty or malformed birthdate becomes null instead of rejecting the line.
            TryParseDateOptional(TxtFieldFormatter.SubstringField(line, Birthdate, 10), out birthdate);

            // The length check guarantees every field is present, so TrimField never returns null
            // here and a blank text field becomes an empty string. Only the single DocType
            // character is read for the document type, then mapped by MapDocumentType.
            payload = new PmsReservationPayload
            {
                PmsReservationId = pmsReservationId,
                PmsGuestId = pmsGuestId,
                RoomNumber = TxtFieldFormatter.TrimField(TxtFieldFormatter.SubstringField(line, Room, 6)),
                CheckInExpected = checkIn,
                CheckOutExpected = checkOut,
                Status = statusValue,
                Guest = new PmsGuestPayload
                {
                    FirstName = TxtFieldFormatter.TrimField(TxtFieldFormatter.SubstringField(line, FirstName, 30)),
                    LastName = TxtFieldFormatter.TrimField(TxtFieldFormatter.SubstringField(line, LastName, 30)),
                    DocumentNumber = TxtFieldFormatter.TrimField(TxtFieldFormatter.SubstringField(line, DocNumber, 20)),
                    DocumentType = MapDocumentType(TxtFieldFormatter.SubstringField(line, DocType, 1)),
                    Birthdate = birthdate,
                    Email = TxtFieldFormatter.TrimField(TxtFieldFormatter.SubstringField(line, Email, 60)),
                    Phone = TxtFieldFormatter.TrimField(TxtFieldFormatter.SubstringField(line, Phone, 20)),
                    Nationality = TxtFieldFormatter.TrimField(TxtFieldFormatter.SubstringField(line, Nationality, 30))
                }
            };

            return true;
        }

        /// <summary>
        /// Unknown letters and blanks give null. The numbers returned differ from the codes the HOS
        /// writer turns into these letters.
        /// </summary>
        internal static int? MapDocumentType(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;

            switch (code.Trim().ToUpperInvariant())
            {
                case "C":
                    return 0;
                case "P":
                    return 3;
                case "O":
                    return 4;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns false for blank or malformed input, which TryParse turns into a rejection; a
        /// parsed value has DateTimeKind.Unspecified.
        /// </summary>
        private static bool TryParseDate(string raw, out DateTime? date)
        {
            date = null;

            var value = raw?.Trim();
            if (string.IsNullOrEmpty(value))
                return false;

            DateTime parsed;
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return false;

            date = parsed;
            return true;
        }

        /// <summary>
        /// Never fails: a null, blank or malformed value leaves date null.
        /// </summary>
        private static void TryParseDateOptional(string raw, out DateTime? date)
        {
            DateTime parsed;
            if (DateTime.TryParseExact(raw?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                date = parsed;
            else
                date = null;
        }
    }
}
