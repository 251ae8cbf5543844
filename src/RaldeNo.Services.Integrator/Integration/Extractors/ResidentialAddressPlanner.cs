/*
 * Chooses how to resolve a residential address from the current address pointers, returning a
 * ResidentialAddressPlan of flags rather than changing anything. Plan first tries the address the
 * residential pointer already owns, then the residential-by-type address, then creating a new one.
 * It never reuses an address that the commercial, billing or delivery pointer also refers to. PMS
 * ids are compared as positive decimals, so '7' and '7.0' count as the same id.
 */
using System;
using System.Globalization;

namespace RaldeNo.Services.Integrator.Integration.Extractors
{
    /// <summary>
    /// An all-default plan, with no flags and no id, means nothing is created, updated or
    /// repointed.
    /// </summary>
    internal sealed class ResidentialAddressPlan
    {
        public bool CreateNew { get; set; }
        public bool UpdateFields { get; set; }
        public bool MovePointer { get; set; }
        public string ExistingAddressId { get; set; }
    }

    internal static class ResidentialAddressPlanner
    {
        /// <summary>
        /// Um ponteiro residencial só é reaproveitado quando aponta para o endereço próprio
        /// e esse endereço não é compartilhado com os ponteiros comercial, de cobrança ou de
        /// entrega. Caso contrário, usa-se o endereço residencial por tipo ou cria-se um novo
        /// quando há dados de endereço ou telefone.
        /// </summary>
        public static ResidentialAddressPlan Plan(
            string residentialPointer,
            string ownedAddressId,
            string commercialPointer,
            string billingPointer,
            string deliveryPointer,
            string residentialByTypeId,
            bool hasAddressData,
            bool hasPhone)
        {
            // A phone alone is enough to justify a new address, but only hasAddressData ever sets
            // UpdateFields.
            var hasIdentifiableResidentialData = hasAddressData || hasPhone;

            // The owned address wins only if the pointer equals it and it is not both shared and
            // replaceable by a usable by-type id. For example, owned 12 shared with billing 12 and
            // by-type 30 skips to the by-type branch.
            if (HasUsablePmsId(residentialPointer) && HasUsablePmsId(ownedAddressId)
                && SamePmsId(residentialPointer, ownedAddressId)
                && !(HasUsablePmsId(residentialByTypeId) && IsShared(ownedAddressId, commercialPointer, billingPointer, deliveryPointer)))
            {
                // Reached only when the owned address is shared and no usable by-type id exists.
                if (IsShared(ownedAddressId, commercialPointer, billingPointer, deliveryPointer))
                {
                    return hasIdentifiableResidentialData
                        ? new ResidentialAddressPlan { CreateNew = true, MovePointer = true }
                        : new ResidentialAddressPlan { ExistingAddressId = ownedAddressId };
                }

                // No MovePointer is set, because the residential pointer already targets this id.
                return new ResidentialAddressPlan
                {
                    ExistingAddressId = ownedAddressId,
                    UpdateFields = hasAddressData
                };
            }

            if (HasUsablePmsId(residentialByTypeId))
            {
                // A shared by-type address with no data yields an empty plan, leaving the pointer
                // as it is.
                if (IsShared(residentialByTypeId, commercialPointer, billingPointer, deliveryPointer))
                {
                    return hasIdentifiableResidentialData
                        ? new ResidentialAddressPlan { CreateNew = true, MovePointer = true }
                        : new ResidentialAddressPlan();
                }

                return new ResidentialAddressPlan
                {
                    ExistingAddressId = residentialByTypeId,
                    UpdateFields = hasAddressData,
                    MovePointer = true
                };
            }

            return hasIdentifiableResidentialData
                ? new ResidentialAddressPlan { CreateNew = true, MovePointer = true }
                : new ResidentialAddressPlan();
        }

        internal static bool HasUsablePmsId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;

            decimal number;
            // Parsed with invariant culture, so '1,234.5' is accepted, while zero, negatives and
            // non-numeric text give false.
            return decimal.TryParse(
                value.Trim(),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out number) && number > 0m;
        }

        private static bool SamePmsId(string left, string right)
        {
            if (!HasUsablePmsId(left) || !HasUsablePmsId(right)) return false;

            // Compares numeric values, so '007' and '7' match.
            return decimal.Parse(left.Trim(), CultureInfo.InvariantCulture) ==
                   decimal.Parse(right.Trim(), CultureInfo.InvariantCulture);
        }

        internal static bool IsShared(
            string addressId,
            string commercialPointer,
            string billingPointer,
            string deliveryPointer)
        {
            // Unusable pointers never match, so a null or '0' pointer never marks an address as
            // shared.
            return SamePmsId(addressId, commercialPointer)
                || SamePmsId(addressId, billingPointer)
                || SamePmsId(addressId, deliveryPointer);
        }
    }
}
