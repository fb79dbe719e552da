/*
 * Wraps Realm access for one RealmObject type behind calls that never throw: reads return an empty
 * list, default or zero on failure, and writes return false and pass the exception to an optional
 * callback. The constructor opens a Realm from RealmHelper.Configuration; if that fails, it
 * reports the error at most once per minute for this T and shows a blocking alert, and the
 * instance stays null. Every later call then checks the instance first. The resulting
 * RealmInstanceIsNullException is deliberately not tracked, so a single failed open does not flood
 * the error tracker. Dispose nulls the instance, so later calls take the same quiet path.
 */
using Microsoft.AppCenter.Crashes;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Exceptions;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Resources;
using AlvoVex.Services.Interfaces;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Xamarin.Forms;

namespace AlvoVex.Services.Implementations
{
	public class RealmService
	{
		/// <summary>
		/// Shows a single-button Realm error alert with the back button disabled; if no
		/// IMessagingCenterService is registered, nothing is shown.
		/// </summary>
		public static void ShowRealmErrorAlert()
		{
			DependencyService.Resolve<IMessagingCenterService>()?.ShowAlert(new AlertModel
			{
				Title = StringResources.ErrorMessageTitle,
				Text = StringResources.RealmError,
				DisableBackButton = true,
				Mode = AlertModel.ModeType.Single,
				Type = AlertModel.AlertyType.RealmError
			});
		}
	}

	public class RealmService<T> : RealmService, IDisposable where T : RealmObject
	{
		/// <summary>
		/// Passed into the constructor's failure report.
		/// </summary>
		private static int _instanceCounter = 0;

		/// <summary>
		/// Static fields of a generic class exist once per closed type, so the one-minute report
		/// throttle is kept separately for each T and shared by all instances of that T.
		/// </summary>
		private static readonly object _constructorExceptionSync = new object();
		private static DateTime _lastReportedConstructorException = DateTime.MinValue;
		private static readonly TimeSpan _constructorExceptionReportWindow = TimeSpan.FromMinutes(1);

		private Realm _realmInstance;

		private static Realm GetRealmInstance()
		{
			return Realm.GetInstance(RealmHelper.Configuration);
		}

		public RealmService()
		{
			try
			{
				_realmInstance = GetRealmInstance();
			}
			catch (Exception ex)
			{
				var trackException = false;

				lock (_constructorExceptionSync)
				{
					// Reports only if more than a minute has passed since the last report; the
					// first failure always reports because the last-report time starts at
					// DateTime.MinValue.
					if (DateTime.UtcNow > _lastReportedConstructorException + _constructorExceptionReportWindow)
					{
						trackException = true;
						_lastReportedConstructorException = DateTime.UtcNow;
					}
				}

				if (trackException)
				{
					DependencyService.Resolve<IErrorTrackerService>()?.TrackError(new RealmServiceGetInstanceException(ex, _instanceCounter));
				}
				// The alert is shown on every failed construction, even when the report itself is
				// throttled.
				ShowRealmErrorAlert();
			}
		}

		/// <summary>
		/// If the caller is already inside a Realm transaction, the action runs directly and joins
		/// that transaction; otherwise Realm.Write wraps it in its own transaction. Returns true
		/// only when no exception escaped, and the callback gets the raw exception.
		/// </summary>
		private bool TransactionAwareWrite(Action action, Action<Exception> onException)
		{
			var result = false;
			try
			{
				AssertRealmInstanceIsNotNull();

				if (_realmInstance.IsInTransaction)
				{
					action.Invoke();
				}
				else
				{
					_realmInstance.Write(action);
				}

				result = true;
			}
			catch (Exception ex)
			{
				HandleException(ex, new Dictionary<CrashProperty, object>()
				{
					{ CrashProperty.Type, typeof(T).FullName },
				});
				onException?.Invoke(ex);
			}

			return result;
		}

		/// <summary>
		/// Null-instance failures are already covered by the constructor's report and alert, so
		/// they are skipped here to avoid one report per call.
		/// </summary>
		private void HandleException(Exception exception, Dictionary<CrashProperty, object> properties = null)
		{
			if (exception is RealmInstanceIsNullException)
				return;
			DependencyService.Resolve<IErrorTrackerService>()?.TrackError(exception, properties);
		}

		private void AssertRealmInstanceIsNotNull()
		{
			if (_realmInstance == null)
			{
				throw new RealmInstanceIsNullException();
			}
		}
		public List<T> GetAll(Expression<Func<T, bool>> predicate = null)
		{
			var result = new List<T>();
			try
			{
				AssertRealmInstanceIsNotNull();

				result = predicate != null
					? _realmInstance.All<T>().Where(predicate).ToList()
					: _realmInstance.All<T>().ToList();
			}
			catch (Exception ex)
			{
				HandleException(ex, new Dictionary<CrashProperty, object>()
				{
					{ CrashProperty.Type, typeof(T).FullName },
				});
			}

			return result;
		}
		public T Find(string key)
		{
			T result = default;
			try
			{
				AssertRealmInstanceIsNotNull();

				result = _realmInstance.Find<T>(key);
			}
			catch (Exception ex)
			{
				HandleException(ex, new Dictionary<CrashProperty, object>()
				{
					{ CrashProperty.Type, typeof(T).FullName },
					{ CrashProperty.Key, key },
				});
			}

			return result;
		}
		public int Count()
		{
			var result = 0;
			try
			{
				AssertRealmInstanceIsNotNull();

				result = _realmInstance.All<T>().Count();
			}
			catch (Exception ex)
			{
				HandleException(ex, new Dictionary<CrashProperty, object>()
				{
					{ CrashProperty.Type, typeof(T).FullName },
				});
			}

			return result;
		}
		public bool Upsert(T obj, Action<Exception> onException = null)
		{
			return TransactionAwareWrite(() =>
			{
				_realmInstance.Add(obj, update: true);
			}, onException);
		}
		/// <summary>
		/// The action mutates the managed object inside a write transaction, which is why field
		/// changes must go through here rather than being set directly.
		/// </summary>
		public bool UpdateFields(T obj, Action<T> action, Action<Exception> onException = null)
		{
			return TransactionAwareWrite(() =>
			{
				action.Invoke(obj);
			}, onException);
		}
		/// <summary>
		/// Each item is upserted separately, so items that succeeded stay written when others fail.
		/// Example: 3 items where the second fails give false and one AggregateException holding 1
		/// inner exception. An empty collection returns true with no callback.
		/// </summary>
		public bool UpsertCollection(IEnumerable<T> collection, Action<Exception> onException = null)
		{
			var innerExceptions = new List<Exception>();
			bool result = true;

			foreach (var obj in collection)
			{
				result &= Upsert(obj, onException: (e) => innerExceptions.Add(e));
			}

			if (!result && onException != null)
				onException.Invoke(new AggregateException(innerExceptions));

			return result;
		}
		public bool Delete(T obj, Action<Exception> onException = null)
		{
			return TransactionAwareWrite(() =>
			{
				_realmInstance.Remove(obj);
			}, onException);
		}
		/// <summary>
		/// Looks up the object by primary key inside the same write as the removal.
		/// </summary>
		public bool Delete(string key, Action<Exception> onException = null)
		{
			return TransactionAwareWrite(() =>
			{
				var obj = _realmInstance.Find<T>(key);
				_realmInstance.Remove(obj);
			}, onException);
		}
		public bool DeleteRange(Expression<Func<T, bool>> predicate, Action<Exception> onException = null)
		{
			return TransactionAwareWrite(() =>
			{
				_realmInstance.RemoveRange(_realmInstance.All<T>().Where(predicate));
			}, onException);
		}
		public T FirstOrDefault()
		{
			T result = default;
			try
			{
				AssertRealmInstanceIsNotNull();

				result = _realmInstance.All<T>().FirstOrDefault();
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}

			return result;
		}
		/// <summary>
		/// Unlike UpsertCollection, every removal runs inside one write call.
		/// </summary>
		public bool DeleteCollection(IEnumerable<T> collection, Action<Exception> onException = null)
		{
			return TransactionAwareWrite(() =>
			{
				foreach (var obj in collection)
				{
					_realmInstance.Remove(obj);
				}
			}, onException);
		}

		/// <summary>
		/// Nulling the field makes any call after disposal hit the null check and return its
		/// default instead of using a closed Realm.
		/// </summary>
		public void Dispose()
		{
			_realmInstance?.Dispose();

			_realmInstance = null;
		}
	}
}
