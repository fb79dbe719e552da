/*
 * Serves the reader's annotation API calls for the current book from a local Realm store, so they
 * keep working offline. CanHandle picks out requests to the platform host under the annotation
 * path. Execute answers GET from the store. It forwards POST, PUT and DELETE to the server when
 * online, and otherwise records the change locally with a pending Create, Update or Delete action.
 * ProcessQueue later replays those pending rows, and SyncStorage pushes the queue and then
 * refreshes the store from the server's paged list. A static semaphore keeps queue runs and the
 * store refresh from overlapping.
 */
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using AlvoVex.Extensions;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using DynamicResourceAction = AlvoVex.Models.RealmModels.DynamicResourceAction;

namespace AlvoVex.Services.Implementations {

	internal class AnnotationsDynamicOfflineResourceService : IDynamicOfflineResourceService {
		#region Private Static Fields

		/// <summary>
		/// Path prefix for every annotation request. CanHandle matches on it, and PUT and DELETE
		/// strip it from the URL path to get the annotation id.
		/// </summary>
		private static readonly string baseMethod = "/api/v2/epubannotation/";

		#endregion

		#region Private Static Fields

		/// <summary>
		/// Static, so one lock covers every instance. With a count of 1 it is not reentrant:
		/// SyncStorage must let ProcessQueue release it before taking it, or the second wait would
		/// never return.
		/// </summary>
		private static System.Threading.SemaphoreSlim ProcessQueueSemaphore = new System.Threading.SemaphoreSlim(1);

		#endregion

		#region Private Fields

		private IBackendOperationService _backendOperationService;
		private ILoginService _loginService;
		private INetworkAccessService _networkAccessService;
		private IErrorTrackerService _errorTrackerService;

		#endregion

		#region Constructors

		/// <summary>
		/// Only the backend service is passed in, and it supplies BookId, EpubId and the network
		/// calls. The other services are resolved from the Xamarin.Forms DependencyService at
		/// construction.
		/// </summary>
		public AnnotationsDynamicOfflineResourceService(IBackendOperationService backendOperationService) {
			_backendOperationService = backendOperationService;
			_loginService = DependencyService.Resolve<ILoginService>();
			_networkAccessService = DependencyService.Resolve<INetworkAccessService>();
			_errorTrackerService = DependencyService.Resolve<IErrorTrackerService>();
		}

		#endregion		

		#region IDynamicOfflineResourceService Methods

		/// <summary>
		/// Both checks ignore case. For example, /API/V2/EpubAnnotation/17/ on the platform host is
		/// handled, while the same path on another host is not.
		/// </summary>
		public bool CanHandle(BackendOperation backendOperation) => backendOperation.Url.Host.Equals(AlvoVex.Infrastructure.Settings.PLATFORM_HOST, StringComparison.InvariantCultureIgnoreCase) && backendOperation.Url.AbsolutePath.StartsWith(baseMethod, StringComparison.InvariantCultureIgnoreCase);

		/// <summary>
		/// Pushes queued changes, then replaces this user's local annotations for the current book
		/// with the server's list. Returns true only when the refresh finished. Returns false when
		/// offline, when a page fails or on any exception.
		/// </summary>
		public async Task<bool> SyncStorage() {
			// When offline, nothing is attempted and false is returned.
			if (_networkAccessService.IsNetworkAccessible()) {
				// Released only when WaitAsync was reached, so a failed queue run never
				// over-releases the semaphore.
				var locked = false;
				try {
					// The queue runs first so pending local changes reach the server before the
					// list is fetched. It takes and releases the semaphore itself.
					await ProcessQueue();
					await ProcessQueueSemaphore.WaitAsync();
					locked = true;

					var userData = _loginService.GetSavedAuthenticationModel();
					// Same key format as CreateCompositePKPrefix: the upper-cased email, then the
					// book id, so book 42 ends the prefix with ;42;. A null email yields a prefix
					// starting with ';' here instead of throwing.
					var keyPrefix = $"{userData.Email?.ToUpperInvariant()};{_backendOperationService.BookId};";

					var annotations = new List<JToken>();
					// The owner and spine_entry__epub filters limit the list to this user and this
					// book's EPUB.
					string nextUrl = $"{baseMethod}?limit=100&offset=0&owner={userData.PlatformOwnerId}&spine_entry__epub={_backendOperationService.EpubId}";
					// Follows meta.next page by page, 100 at a time. Paging stops at the first
					// empty page or unreadable body; an error status ends the sync and leaves the
					// local rows as they are.
					while (nextUrl != null) {
						// meta.next from the server is a relative path, resolved here against the
						// platform base address.
						var operationResult = await _backendOperationService.LoadExternalResource(new BackendOperation() {
							Url = new Uri(new Uri(Settings.PlatformBaseAddress), nextUrl),
							HttpMethod = HttpMethod.Get,
						});

						if (operationResult.Response.IsSuccessStatusCode) {
							var dataResource = await operationResult.Response.Content.ReadAsJsonAsync<DynamicResourceWrapper>();
							if (dataResource?.objects?.Count > 0) {
								annotations.AddRange(dataResource.objects);
								nextUrl = dataResource.meta.next;
							} else {
								// Reached when the page is empty, when the body parsed to null, or
								// when it had no objects list. Since null != 0 is true, only the
								// latter two cases are tracked, with the status and raw body
								// attached.
								if (dataResource?.objects?.Count != 0) {
									var ex = new DynamicOfflineResourceSyncStorageException();
									_errorTrackerService.TrackError(ex, new Dictionary<CrashProperty, object>() {
										{ CrashProperty.NextUrl, nextUrl },
										{ CrashProperty.StatusCode, operationResult.Response.StatusCode.ToString() }
									},
										ErrorAttachmentLog.AttachmentWithText(await operationResult.Response.Content.ReadAsStringAsync() ?? String.Empty, "content"));
								}
								nextUrl = null;
							}
						} else {
							// A failed page returns false, and the finally block still releases
							// the semaphore.
							return false;
						}
					}

					using (var realm = new RealmService<AnnotationRealmModel>()) {
						// Replaces this user's local rows for the book with the server copies,
						// written with Action None. Rows still waiting in the queue are kept, unless
						// the server no longer holds the annotation they change.
						var serverIds = annotations.Select(x => x.Value<string>("id")).ToList();
						realm.DeleteCollection(realm.GetAll(x => x.CompositePK.StartsWith(keyPrefix)).Where(x => x.Action == DynamicResourceAction.None || (x.Action != DynamicResourceAction.Create && !serverIds.Contains(x.Id))).ToList());
						// Server rows are added only where no local row with that key survived the
						// delete. A pending local Create, Update or Delete therefore keeps its own
						// data until the queue sends it.
						foreach (var annotation in annotations.Select(x => GetAnnotationRealmModel(x, userData.Email)).Where(x => realm.Find(x.CompositePK) == null)) {
							realm.Upsert(annotation);
						}

						return true;
					}
				} catch (Exception ex) {
					// Any exception, from the queue, paging, parsing or the store, is tracked, and
					// the method falls through to return false.
					_errorTrackerService.TrackError(new DynamicOfflineResourceSyncStorageException(ex.Message, ex));
				} finally {
					if (locked) {
						ProcessQueueSemaphore.Release();
					}
				}
			}

			return false;
		}

		public async Task<OperationResult> Execute(BackendOperation backendOperation) {
			OperationResult result = null;

			var query = System.Web.HttpUtility.ParseQueryString(backendOperation.Url.Query);
			var userData = _loginService.GetSavedAuthenticationModel();
			var keyPrefix = CreateCompositePKPrefix(userData.Email, _backendOperationService.BookId);
			if (backendOperation.HttpMethod == HttpMethod.Get) {
				// Missing or non-numeric values become 0, so a request without a limit gets a page
				// with no objects.
				var offset = int.TryParse(query["offset"], out int offset_out) ? offset_out : 0;
				var limit = int.TryParse(query["limit"], out int limit_out) ? limit_out : 0;

				if (_networkAccessService.IsNetworkAccessible()) {
					await ProcessQueue();
					// Only the first page triggers the full refresh; later pages read the store
					// that the first page filled.
					if (offset == 0) {
						await SyncStorage();
					}
				}

				using (var realm = new RealmService<AnnotationRealmModel>()) {
					// Rows marked Delete stay in the store until the queue sends them, but they
					// are hidden here.
					var annotations = realm.GetAll().Where(x => x.CompositePK.StartsWith(keyPrefix) && x.Action != DynamicResourceAction.Delete).ToList();
					var totalCount = annotations.Count;
					var nextOffset = offset + limit;
					string next = null, previous = null;

					// Example: offset 100, limit 100 and 250 rows give next at offset 200 and
					// previous at offset 0. At offset 200, next is null because 300 is not below
					// 250.
					if (nextOffset < totalCount) {
						next = $"{baseMethod}?limit={limit}&offset={nextOffset}&owner={userData.PlatformOwnerId}&spine_entry__epub={_backendOperationService.EpubId}";
					}
					// At offset 0, or at any offset below limit, previous stays null.
					if (offset - limit >= 0) {
						previous = $"{baseMethod}?limit={limit}&offset={offset - limit}&owner={userData.PlatformOwnerId}&spine_entry__epub={_backendOperationService.EpubId}";
					}


					// Builds the same meta and objects wrapper that SyncStorage reads server pages
					// into, filled with the stored DataForEreader JSON of this page's slice.
					var responseJson = new DynamicResourceWrapper {
						meta = new Meta { limit = limit, next = next, offset = offset, previous = previous, total_count = totalCount },
						objects = JArray.FromObject(annotations.Skip(offset).Take(limit).Select(x => JToken.Parse(x.DataForEreader)))
					};

					var response = JsonConvertHelper.SerializeObject(responseJson);
					result = new OperationResult() {
						Status = OperationResultStatus.EmulatedResponse,
						Response = new HttpResponseMessage() {
							StatusCode = System.Net.HttpStatusCode.OK,
							Content = new StringContent(response, Encoding.UTF8, "application/json"),
						}
					};
				}
			} else if (backendOperation.HttpMethod == HttpMethod.Post) {
				if (_networkAccessService.IsNetworkAccessible()) {
					await ProcessQueue();
					// The request is forwarded only after the queue has run, so earlier queued
					// changes reach the server first.
					result = await _backendOperationService.LoadExternalResource(backendOperation);
					if (result.Response.IsSuccessStatusCode) {
						var contentJson = JObject.Parse(await result.Response.Content.ReadAsStringAsync());
						var id = contentJson.Value<string>("id");
						using (var realmService = new RealmService<AnnotationRealmModel>()) {
							// Any row already stored under the server's id is replaced by the
							// server's copy with Action None.
							var replacedAnnotation = realmService.Find(AnnotationRealmModel.CreateCompositePK(userData.Email, _backendOperationService.BookId, id));
							if (replacedAnnotation != null) {
								realmService.Delete(replacedAnnotation);
							}
							var annotation = GetAnnotationRealmModel(contentJson, userData.Email, DynamicResourceAction.None);
							realmService.Upsert(annotation);
						}
					}
				}

				// True when offline (result is null) or when the server call failed; in either
				// case the create is stored locally.
				if (result?.Response.IsSuccessStatusCode != true) {
					var data = Encoding.UTF8.GetString(backendOperation.Body);
					var contentForBackendJson = JObject.Parse(data);
					// A new GUID serves as the row's id until ProcessQueue posts the row and
					// stores it again under the id the server returns.
					var id = Guid.NewGuid().ToString();
					contentForBackendJson.Add("id", id);
					// The id goes only into the copy returned to the reader and stored as
					// DataForEreader. DataForBackend keeps the body as sent, without it.
					var contentForUiJson = contentForBackendJson.ToString();
					using (var realmService = new RealmService<AnnotationRealmModel>()) {
						var annotation = new AnnotationRealmModel() { 
							UserEmail = userData.Email, 
							BookId = _backendOperationService.BookId, 
							Id = id, 
							Action = DynamicResourceAction.Create , 
							DataForBackend = data, 
							DataForEreader = contentForUiJson
						}.CreateCompositePK();
						realmService.Upsert(annotation);
						// The reader gets 201 Created with the locally built JSON.
						result = new OperationResult() {
							Status = OperationResultStatus.EmulatedResponse,
							Response = new HttpResponseMessage() {
								StatusCode = System.Net.HttpStatusCode.Created,
								Content = new StringContent(contentForUiJson, Encoding.UTF8, "application/json"),
							}
						};
					}
				}
			} else if (backendOperation.HttpMethod == HttpMethod.Put) {
				// The id is the path after the annotation prefix with slashes trimmed; for
				// example, /api/v2/epubannotation/17/ gives 17.
				var updatedId = backendOperation.Url.AbsolutePath.Replace(baseMethod, string.Empty).Trim('/');
				if (_networkAccessService.IsNetworkAccessible()) {
					await ProcessQueue();
					result = await _backendOperationService.LoadExternalResource(backendOperation);
					if (result.Response.IsSuccessStatusCode) {
						var backendData = await result.Response.Content.ReadAsStringAsync();
						var contentJson = JObject.Parse(backendData);
						using (var realmService = new RealmService<AnnotationRealmModel>()) {
							var annotation = realmService.Find(AnnotationRealmModel.CreateCompositePK(userData.Email, _backendOperationService.BookId, updatedId));
							if (annotation != null) {
								// The server's response body becomes the reader's copy, and the
								// row leaves the queue. If no local row exists, nothing is stored.
								realmService.UpdateFields(annotation, ann => {
									ann.DataForEreader = backendData;
									ann.Action = DynamicResourceAction.None;
								});
							}
						}
					}
				}

				if (result?.Response.IsSuccessStatusCode != true) {
					var data = Encoding.UTF8.GetString(backendOperation.Body);
					var dataJson = JObject.Parse(data);
					// The id is added only if the body lacks one, so the reader's copy always
					// carries it.
					if (dataJson.Property("id") == null) {
						dataJson.Add("id", updatedId);
					}
					var dataForReaderJson = dataJson.ToString();
					using (var realmService = new RealmService<AnnotationRealmModel>()) {
						realmService.UpdateFields(null, _ => {
							var annotation = realmService.Find(AnnotationRealmModel.CreateCompositePK(userData.Email, _backendOperationService.BookId, updatedId));
							// A row still waiting to be created stays a Create, so the queue POSTs
							// it with the new body rather than PUTting an id the server never
							// issued. Any other row becomes an Update.
							annotation.Action = annotation.Action == DynamicResourceAction.Create ? DynamicResourceAction.Create : DynamicResourceAction.Update;
							annotation.DataForBackend = data;
							annotation.DataForEreader = dataForReaderJson;
						});
						result = new OperationResult() {
							Status = OperationResultStatus.EmulatedResponse,
							Response = new HttpResponseMessage() {
								StatusCode = System.Net.HttpStatusCode.Created,
								Content = new StringContent(dataForReaderJson, Encoding.UTF8, "application/json"),
							}
						};
					}
				}
			} else if (backendOperation.HttpMethod == HttpMethod.Delete) {
				var deleteId = backendOperation.Url.AbsolutePath.Replace(baseMethod, string.Empty).Trim('/');
				if (_networkAccessService.IsNetworkAccessible()) {
					await ProcessQueue();
					result = await _backendOperationService.LoadExternalResource(backendOperation);
					if (result.Response.IsSuccessStatusCode) {
						using (var realmService = new RealmService<AnnotationRealmModel>()) {
							var annotation = realmService.Find(AnnotationRealmModel.CreateCompositePK(userData.Email, _backendOperationService.BookId, deleteId));
							if (annotation != null) {
								realmService.Delete(annotation);
							}
						}
					}
				}

				if (result?.Response.IsSuccessStatusCode != true) {
					using (var realmService = new RealmService<AnnotationRealmModel>()) {
						var annotation = realmService.Find(AnnotationRealmModel.CreateCompositePK(userData.Email, _backendOperationService.BookId, deleteId));
						// A pending create was never sent, so dropping the row locally cancels it.
						// Rows the server knows are only marked, so GET hides them until the queue
						// sends the DELETE.
						// An id with no local row leaves nothing to drop or mark.
						if (annotation?.Action == DynamicResourceAction.Create) {
							realmService.Delete(annotation);
						} else if (annotation != null) {
							realmService.UpdateFields(annotation, obj => obj.Action = DynamicResourceAction.Delete);
						}
					};
				}

				// Always answers 204 No Content and replaces any server response, whether the
				// delete reached the server or was only recorded locally.
				result = new OperationResult() {
					Status = OperationResultStatus.EmulatedResponse,
					Response = new HttpResponseMessage() {
						StatusCode = System.Net.HttpStatusCode.NoContent
					}
				};
			} else {
				// Any other method is tracked as an error and, with result still null, gets the
				// fallback below.
				_errorTrackerService.TrackError(new ArgumentOutOfRangeException(nameof(backendOperation.HttpMethod)));
			}

			// Covers every branch that left result unset, answering with NetworkOperationHelper's
			// empty response, status OK, marked FakeSuccess.
			if (result == null) {
				result = new OperationResult() {
					Status = OperationResultStatus.FakeSuccess,
					Response = NetworkOperationHelper.GetEmptyResponse("application/json", System.Net.HttpStatusCode.OK)
				};
			}

			return result;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Replays every pending row of this user and book against the server while holding the
		/// semaphore. When offline it returns without touching the semaphore or the store.
		/// </summary>
		private async Task ProcessQueue() {
			if (_networkAccessService.IsNetworkAccessible()) {
				try {
					await ProcessQueueSemaphore.WaitAsync();

					var userData = _loginService.GetSavedAuthenticationModel();
					var keyPrefix = CreateCompositePKPrefix(userData.Email, _backendOperationService.BookId);
					using (var realmService = new RealmService<AnnotationRealmModel>()) {
						// The needed fields are copied into plain objects before any await, so
						// deleting or replacing rows during the loop does not change the list
						// being walked.
						var annotations = realmService
							.GetAll()
							.Where(x => x.CompositePK.StartsWith(keyPrefix) && x.Action != DynamicResourceAction.None)
							.Select(x => new {
								x.CompositePK,
								x.Action,
								x.DataForBackend,
								x.Id,
							})
							.ToList();
						foreach (var annotation in annotations) {
							// Each row has its own try, so one failing row is tracked and the rest
							// still run. A non-success status leaves the row pending for the next
							// run.
							try {
								switch (annotation.Action) {
									case DynamicResourceAction.Create: {
											var operationResult = await _backendOperationService.LoadExternalResource(new BackendOperation() {
												Url = new Uri(new Uri(Settings.PlatformBaseAddress), baseMethod),
												HttpMethod = HttpMethod.Post,
												Headers = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase) { { "Content-Type", "application/json; utf-8" } },
												Body = Encoding.UTF8.GetBytes(annotation.DataForBackend)
											});
											if (operationResult.Response.IsSuccessStatusCode) {
												var data = await operationResult.Response.Content.ReadAsStringAsync();
												using (var realm = new RealmService<AnnotationRealmModel>()) {
													// The row is stored again under the server's id,
													// as an online create stores it, so later edits
													// and deletes by that id find it.
													realm.UpdateFields(null, _ => {
														realm.Delete(realm.Find(annotation.CompositePK));
														realm.Upsert(GetAnnotationRealmModel(JObject.Parse(data), userData.Email));
													});
												}
											}
											break;
										}
									case DynamicResourceAction.Delete: {
											// DELETE and PUT go to the annotation path plus the id
											// and a trailing slash, for example
											// /api/v2/epubannotation/17/.
											var operationResult = await _backendOperationService.LoadExternalResource(new BackendOperation() {
												Url = new Uri(new Uri(Settings.PlatformBaseAddress), $"{baseMethod}{annotation.Id}/"),
												HttpMethod = HttpMethod.Delete,
											});
											if (operationResult.Response.IsSuccessStatusCode) {
												using (var realm = new RealmService<AnnotationRealmModel>()) {
													var updatedAnnotation = realm.Find(annotation.CompositePK);
													realm.Delete(updatedAnnotation);
												}
											}
											break;
										}
									case DynamicResourceAction.Update: {
											var operationResult = await _backendOperationService.LoadExternalResource(new BackendOperation() {
												Url = new Uri(new Uri(Settings.PlatformBaseAddress), $"{baseMethod}{annotation.Id}/"),
												HttpMethod = HttpMethod.Put,
												Headers = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase) { { "Content-Type", "application/json; utf-8" } },
												Body = Encoding.UTF8.GetBytes(annotation.DataForBackend)
											});
											if (operationResult.Response.IsSuccessStatusCode) {
												var data = await operationResult.Response.Content.ReadAsStringAsync();
												using (var realm = new RealmService<AnnotationRealmModel>()) {
													var updatedAnnotation = realm.Find(annotation.CompositePK);
													// The server's reply becomes the reader's copy, and
													// Action returns to None, which takes the row out of
													// the queue.
													realm.UpdateFields(updatedAnnotation, ann => {
														updatedAnnotation.DataForEreader = data;
														updatedAnnotation.Action = DynamicResourceAction.None;
													});
												}
											}
											break;
										}
									default:
										// Rows with Action None are filtered out above, so only an
										// unhandled action value lands here. The catch below
										// tracks it and the loop goes on.
										throw new NotImplementedException($"Action \"{annotation.Action}\" is not implemented");
								}
							} catch (Exception ex) {
								_errorTrackerService.TrackError(ex);
							}
						}

						return;
					}
				} finally {
					ProcessQueueSemaphore.Release();
				}
			}
		}

		/// <summary>
		/// Builds a row from a server annotation. The id is read from its "id" field, the whole
		/// JSON is kept as DataForEreader, DataForBackend is left unset and Action defaults to
		/// None. CreateCompositePK is called on the finished object.
		/// </summary>
		private AnnotationRealmModel GetAnnotationRealmModel(JToken annotation, string userEmail, DynamicResourceAction action = DynamicResourceAction.None) {
			return new AnnotationRealmModel {
				UserEmail = userEmail,
				BookId = _backendOperationService.BookId,
				Id = annotation.Value<string>("id"),
				DataForEreader = annotation.ToString(),
				Action = action
			}.CreateCompositePK();
		}

		/// <summary>
		/// Every row key of one user and book starts with this prefix; for book 42 it is the
		/// upper-cased email followed by ;42;. A null email throws here.
		/// </summary>
		private string CreateCompositePKPrefix(string email, long bookId) {
			return $"{email.ToUpperInvariant()};{bookId};";
		}

		#endregion
	}
}
