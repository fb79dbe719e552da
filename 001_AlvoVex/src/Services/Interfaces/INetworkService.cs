/*
 * Sends an HttpRequestMessage and asynchronously returns the HttpResponseMessage. It exposes the
 * base address both as a string and as a Uri.
 */
using System;
using System.Threading.Tasks;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Services.Implementations;

namespace AlvoVex.Services.Interfaces
{
    public interface INetworkService
    {
        string BaseAddress { get; }
        Uri BaseAddressUri { get; }
        Task<System.Net.Http.HttpResponseMessage> Send(System.Net.Http.HttpRequestMessage request);
    }
}
