/*
 * Provides fixed-width field helpers and the HOS line writer for the TXT layout. Format appends
 * the HOS operation code and then each guest field in a fixed order and width through PadRight,
 * PadLeft and FormatDate. On the way it maps codes to single characters, and at the end it forces
 * the line to HosLineLength. SubstringField and TrimField are the reading side, used by the RSV
 * parser.
 */
using System.Text;
using RaldeNo.Services.Integrator.Integration.Entities;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// Largura fixa e tamanho oficial do layout HOS (env. front).
    /// </summary>
    internal static class TxtFieldFormatter
    {
        /// <summary>
        /// Overflow is cut at the right end, keeping the first length characters; null becomes all
        /// spaces.
        /// </summary>
        public static string PadRight(string value, int length)
        {
            value = value ?? string.Empty;
            if (value.Length > length)
                return value.Substring(0, length);
            return value.PadRight(length, ' ');
        }

        /// <summary>
        /// Overflow keeps the rightmost characters, so "1234567890123" in 12 gives "234567890123".
        /// Shorter values are zero-filled by default, so 42 in 12 gives "000000000042".
        /// </summary>
        public static string PadLeft(string value, int length, char padChar = '0')
        {
            value = value ?? string.Empty;
            if (value.Length > length)
                return value.Substring(value.Length - length, length);
            return value.PadLeft(length, padChar);
        }

        /// <summary>
        /// A missing date becomes ten spaces, the width of a yyyy-MM-dd value, so the fields after
        /// it keep their positions.
        /// </summary>
        public static string FormatDate(System.DateTime? date)
        {
            if (!date.HasValue)
                return PadRight(null, 10);
            return date.Value.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Returns empty rather than a partial field when the line ends before start + length.
        /// </summary>
        public static string SubstringField(string line, int start, int length)
        {
            if (line == null || line.Length < start + length)
                return string.Empty;
            return line.Substring(start, length);
        }

        /// <summary>
        /// Only null or empty input gives null; a field of spaces trims to an empty string, not
        /// null.
        /// </summary>
        public static string TrimField(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return null;
            return raw.Trim();
        }
    }

    /// <summary>
    /// Formata uma linha de hóspede no layout fixo HOS (670 chars), conforme doc TXT (env. front).
    /// </summary>
    public static class TxtHosLineFormatter
    {
        public static string Format(PmsGuestExportPayload guest)
        {
            // The fields after the operation code add up to 667 characters; the length check at
            // the end absorbs any difference from HosLineLength.
            var builder = new StringBuilder(TxtProtocolLayouts.HosLineLength);
            builder.Append(TxtProtocolLayouts.OpHos);
            builder.Append(TxtFieldFormatter.PadRight(guest.PmsReservationId, 20));
            builder.Append(TxtFieldFormatter.PadRight(guest.PmsGuestId, 20));
            // ReservationId is right-aligned and zero-filled to 12 characters, and a longer number
            // would lose its leading digits.
            builder.Append(TxtFieldFormatter.PadLeft(guest.ReservationId.ToString(), 12));
            builder.Append(TxtFieldFormatter.PadRight(guest.FirstName, 30));
            builder.Append(TxtFieldFormatter.PadRight(guest.LastName, 30));
            builder.Append(TxtFieldFormatter.PadRight(NormalizeGender(guest.GenderCode), 1));
            // A missing code gives a space, -2 gives C, 13 gives P and any other value gives O.
            builder.Append(TxtFieldFormatter.PadRight(MapDocumentTypeToLetter(guest.DocumentTypePmsCode), 1));
            builder.Append(TxtFieldFormatter.PadRight(guest.DocumentNumber, 20));
            builder.Append(TxtFieldFormatter.FormatDate(guest.Birthdate));
            builder.Append(TxtFieldFormatter.PadRight(guest.Email, 60));
            builder.Append(TxtFieldFormatter.PadRight(guest.Phone, 20));
            builder.Append(TxtFieldFormatter.PadRight(guest.NationalityCountryName, 30));
            builder.Append(TxtFieldFormatter.PadRight(guest.ProfessionName, 40));
            builder.Append(TxtFieldFormatter.PadRight(guest.AddressStreet, 60));
            builder.Append(TxtFieldFormatter.PadRight(guest.AddressNumber, 10));
            builder.Append(TxtFieldFormatter.PadRight(guest.AddressComplement, 40));
            builder.Append(TxtFieldFormatter.PadRight(guest.AddressNeighborhood, 40));
            // The postal code arrives already formatted from PmsPostalCode and is then cut or
            // padded to 10.
            builder.Append(TxtFieldFormatter.PadRight(PmsPostalCode.Format(guest), 10));
            builder.Append(TxtFieldFormatter.PadRight(guest.AddressCityName, 40));
            builder.Append(TxtFieldFormatter.PadRight(guest.AddressStateUF, 3));
            builder.Append(TxtFieldFormatter.PadRight(guest.AddressCountryName, 30));
            builder.Append(TxtFieldFormatter.PadRight(NormalizeTravelCode(guest.TravelReasonPmsCode), 1));
            builder.Append(TxtFieldFormatter.PadRight(NormalizeTransportCode(guest.TransportModePmsCode), 1));
            builder.Append(TxtFieldFormatter.PadRight(guest.VehicleModel, 20));
            builder.Append(TxtFieldFormatter.PadRight(guest.LicensePlate, 10));
            builder.Append(TxtFieldFormatter.PadRight(guest.ArrivingFrom, 40));
            builder.Append(TxtFieldFormatter.PadRight(guest.NextDestination, 40));
            builder.Append(TxtFieldFormatter.PadRight(guest.RoomNumber, 6));
            builder.Append(TxtFieldFormatter.FormatDate(guest.CheckInExpected));
            builder.Append(TxtFieldFormatter.FormatDate(guest.CheckOutExpected));
            // Status is zero-filled to two characters, so 5 is written as 05.
            builder.Append(TxtFieldFormatter.PadLeft(guest.ReservationStatusCode.ToString(), 2));

            string line = builder.ToString();
            // Pads or truncates so each line has exactly HosLineLength characters, whatever OpHos
            // and the widths above add up to.
            if (line.Length != TxtProtocolLayouts.HosLineLength)
            {
                line = line.Length > TxtProtocolLayouts.HosLineLength ? line.Substring(0, TxtProtocolLayouts.HosLineLength) : line.PadRight(TxtProtocolLayouts.HosLineLength, ' ');
            }
            return line;
        }

        /// <summary>
        /// The RSV parser maps these letters back to other numbers (C to 0, P to 3, O to 4), so the
        /// two mappings are not inverses.
        /// </summary>
        internal static string MapDocumentTypeToLetter(int? pmsCode)
        {
            if (!pmsCode.HasValue)
                return " ";

            switch (pmsCode.Value)
            {
                case -2:
                    return "C";
                case 13:
                    return "P";
                default:
                    return "O";
            }
        }

        /// <summary>
        /// Accepts only M or F after trimming and upper-casing, so " m" gives "M" and anything else
        /// a space.
        /// </summary>
        private static string NormalizeGender(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return " ";
            string value = code.Trim().ToUpperInvariant();
            return value == "M" || value == "F" ? value : " ";
        }

        /// <summary>
        /// Any single character after trimming is kept upper-cased. Longer codes give a space, so
        /// "AB" leaves the one-character field blank rather than being cut to "A".
        /// </summary>
        private static string NormalizeTravelCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return " ";
            string value = code.Trim().ToUpperInvariant();
            return value.Length == 1 ? value : " ";
        }

        /// <summary>
        /// Same rule as NormalizeTravelCode, applied to the transport code.
        /// </summary>
        private static string NormalizeTransportCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return " ";
            string value = code.Trim().ToUpperInvariant();
            return value.Length == 1 ? value : " ";
        }

        private static string OnlyDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var digits = new StringBuilder();
            foreach (var c in s) if (char.IsDigit(c)) digits.Append(c);
            return digits.Length == 0 ? null : digits.ToString();
        }
    }
}
