/*
 * Reads guests and account statements from the Lotus API. Each read first sends a GET to an update
 * URL and then reads the data from a separate URL, each through its own client built from the
 * company configuration. The update response is ignored, while a non-OK data response throws.
 * Guests whose end date plus the configured end time has passed are dropped, and the rest are
 * sorted by apartment and mapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RaldeNo.Integration.Service.Integration.Entities;
using RaldeNo.Services.Core;
using RaldeNo.Services.Core.Entities;
using RaldeNo.Services.Integrator.Integration.Entities;
using Newtonsoft.Json;
using RestSharp;

namespace RaldeNo.Services.Integrator.Integration.Repositories
{
	public class LotusApiRepository
	{
		private readonly RestClient _updateGuestsClient;
		private readonly RestClient _getGuestsClient;
		private readonly RestClient _updateAccountStatementsClient;
		private readonly RestClient _getAccountStatementsClient;
		private Company _company;

		public LotusApiRepository(Company company)
		{
			_company = company;
			_updateGuestsClient = new RestClient(company.IntegrationConfiguration.LotusApi.UpdateGuestsApiUrl);
			_getGuestsClient = new RestClient(company.IntegrationConfiguration.LotusApi.GetGuestsApiUrl);
			_updateAccountStatementsClient = new RestClient(company.IntegrationConfiguration.LotusApi.UpdateAccountStatementsApiUrl);
			_getAccountStatementsClient = new RestClient(company.IntegrationConfiguration.LotusApi.GetAccountStatementsApiUrl);
		}

		public List<IntegrationBaseEntity> GetGuests()
		{
			UpdateGuestsData();
			return JsonConvert.DeserializeObject<List<LotusApiGuestEntity>>(GetGuestsJson())
				.Where(x => DateTime.Now <= DateTime.Parse(x.EndDate).Add(_company.IntegrationConfiguration.EndTime))
				.OrderBy(x => x.Apartment)
				.ToList()
				.Select(guest => new IntegrationBaseEntity
				{
					Apartment = guest.Apartment.ToString(),
					FullName = guest.FullName,
					IdGuest = guest.GuestId,
					IdReservation = guest.ReservationId,
					Name = guest.Name,
					Surname = guest.Surname
				}).ToList();
		}

		public List<LotusApiAccountStatementEntity> GetAccountStatements()
		{
			UpdateAccountStatementsData();
			return JsonConvert.DeserializeObject<List<LotusApiAccountStatementEntity>>(GetAccountStatementsJson())
				.OrderBy(x => x.Apartment).ToList();
		}

		private string GetJsonFromServer(RestClient restClient)
		{
			// A non-OK status throws with the numeric code and base URL instead of returning null.
			var response = restClient.Execute(new RestRequest(Method.GET));
			if (response.StatusCode != HttpStatusCode.OK)
			{
				throw new InvalidOperationException(
					$"Lotus API respondeu HTTP {(int)response.StatusCode} em {restClient.BaseUrl}.");
			}
			// A body not starting with "[" loses its last character and is wrapped in brackets, so
			// `{"a":1},{"a":2},` becomes `[{"a":1},{"a":2}]`.
			return response.Content.StartsWith("[")
				? response.Content
				: "[" + response.Content.Substring(0, response.Content.Length - 1) + "]";
		}

		private string GetGuestsJson()=> GetJsonFromServer(_getGuestsClient);

		private string GetAccountStatementsJson() => GetJsonFromServer(_getAccountStatementsClient);

		private void UpdateGuestsData()
		{
			UpdateData(_updateGuestsClient);
		}

		private void UpdateAccountStatementsData()
		{
			UpdateData(_updateAccountStatementsClient);
		}

		/// <summary>
		/// The response is not checked, so a failed update still lets the following read run
		/// against whatever data the server holds.
		/// </summary>
		private void UpdateData(RestClient client)
		{
			client.Execute(new RestRequest(Method.GET));
		}
	}
}
