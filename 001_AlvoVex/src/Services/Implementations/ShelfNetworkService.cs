/*
 * Fetches the user's shelf subscriptions from the AlvoVex base address with a GET to the assets
 * endpoint, asking it to include product details. The request is passed as a factory, so
 * ProcessRequestAsync composes the message when it calls it.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Autofac;
using AlvoVex.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Services.Interfaces;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;

namespace AlvoVex.Services.Implementations
{
	public class ShelfNetworkService : BaseService, IShelfNetworkService
	{
		public ShelfNetworkService() : base(Settings.AlvovexBaseAddress)
		{
		}

		public async Task<NetworkResponse<ShelfAssetsModel>> GetSubscriptions()
		{
			Func<HttpRequestMessage> requestFunc = () => ComposeRequest(HttpMethod.Get, Methods.Assets());

			return await ProcessRequestAsync<ShelfAssetsModel>(requestFunc);
		}

		private class Methods
		{
			public static string Assets()
			{
				return $"services/assets?include=Product,Product.productDetails";
			}
		}
	}
}
