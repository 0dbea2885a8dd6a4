/*
 * Wraps one SQLite connection so that every query and write goes through DoAction. DoAction runs
 * the operation under a process-wide lock unless EnableAsync is set. It retries failures whose
 * message mentions "locked" and rewraps expression-translation errors with the name of the calling
 * method. Read methods that take a predicate choose between two paths: handing the predicate to
 * the table query (useLinqToSql) or, by default, loading every row and filtering in memory.
 * Disposing the wrapper closes the wrapped connection.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;


namespace CyvoTro.Freedom.Data.Repositories
{
    public class RepoConnection : IDisposable
    {
        /// <summary>
        /// Static, so one lock is shared by every RepoConnection in the process, not just by calls
        /// on the same connection.
        /// </summary>
        private static readonly object RepoLock = new object();

        /// <summary>
        /// Predicate overloads default to loading the whole table and filtering in memory.
        /// </summary>
        private const bool DefaultBehaviorUseLinqToSql = false;

        private readonly SQLiteConnection _underlyingConnection;

        /// <summary>
        /// When true, DoAction skips RepoLock, so operations from different threads on different
        /// connections can run at the same time.
        /// </summary>
        public bool EnableAsync { get; set; }

        public RepoConnection(SQLiteConnection underlyingConnection)
        {
            _underlyingConnection = underlyingConnection;
        }
        
        public SQLiteConnection UnderlyingConnection => _underlyingConnection;

        #region Private Method

        /// <summary>
        /// Each call runs once plus up to retryCount retries, all of them lock-related. With the
        /// default of 5, that is at most 6 attempts and 5 waits of 1.5 s, so about 7.5 s of waiting
        /// before the last exception is rethrown. Exceptions other than SQLiteException and
        /// NotSupportedException pass straight through, for example InvalidOperationException from
        /// First or Single.
        /// </summary>
        private TReturn DoAction<TReturn>(RetryableDatabaseAction<TReturn> action, int retryCount = 5, [CallerMemberName] string caller = null)
        {
            try
            {
                if (EnableAsync) return action();
                lock (RepoLock)
                {
                    return action();
                }
            }
            catch (SQLiteException e)
            {
                // Breaks into an attached debugger on every SQLite error, including ones that will
                // then be retried.
                if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
                if (retryCount > 0)
                {
                    // Only messages containing "locked" (any case) are retried. Any other SQLite
                    // error, or a lock error once retryCount reaches 0, is rethrown.
                    if (e.Message?.ToLowerInvariant().Contains("locked") ?? false)
                    {
                        // The wait blocks the calling thread. It happens after the exception has
                        // left the lock block, so RepoLock is not held while waiting.
                        Task.Delay(1500).Wait();
                        return DoAction(action, retryCount - 1, nameof(DoAction));
                    }
                }
                throw;
            }
            catch (NotSupportedException e)
            {
                // A NotSupportedException whose message contains "cannot compile" becomes a
                // general Exception that names the caller and keeps the original as its inner
                // exception. Other NotSupportedExceptions are rethrown unchanged.
                if (e.Message.ToLowerInvariant().Contains("cannot compile"))
                {
                    throw new Exception($"Expression passed into method '{nameof(RepoConnection)}.{caller}' cannot be compiled to sql. Consider rewriting or turned of linq-to-sql for this method call.", e);
                }
                throw;
            }
        }

        #endregion

        public List<T> List<T>() where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Table<T>().ToList();
            });
        }

        /// <summary>
        /// In the useLinqToSql branch the query gets an expression that invokes the delegate, so
        /// success depends on the query provider translating that call. Translation failures
        /// surface through DoAction's "cannot compile" handling. The default branch reads every row
        /// and filters in memory.
        /// </summary>
        public List<T> List<T>(Func<T, bool> selector, bool useLinqToSql = DefaultBehaviorUseLinqToSql) where T : class, new()
        {
            if (useLinqToSql)
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().Where(i => selector.Invoke(i)).ToList();
                });
            }
            else
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().AsEnumerable().Where(selector).ToList();
                });
            }
        }

        /// <summary>
        /// Neither branch filters, so every row is loaded. ToDictionary throws ArgumentException
        /// when two rows produce the same key, and DoAction does not catch it.
        /// </summary>
        public Dictionary<TKey, TValue> Dictionary<TKey, TValue>(Func<TValue, TKey> keySelector, bool useLinqToSql = DefaultBehaviorUseLinqToSql) where TValue : class, new()
        {
            if (useLinqToSql)
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<TValue>().ToDictionary(keySelector);
                });
            }
            else
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<TValue>().AsEnumerable().ToDictionary(keySelector);
                });
            }
        }

        /// <summary>
        /// Returns null when no row matches.
        /// </summary>
        public T FirstOrDefault<T>(Func<T, bool> selector, bool useLinqToSql = DefaultBehaviorUseLinqToSql) where T : class, new()
        {
            if (useLinqToSql)
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().FirstOrDefault(i => selector.Invoke(i));
                });
            }
            else
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().AsEnumerable().FirstOrDefault(selector);
                });
            }
        }

        public T FirstOrDefault<T>() where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Table<T>().FirstOrDefault();
            });
        }

        /// <summary>
        /// Throws InvalidOperationException when no row matches.
        /// </summary>
        public T First<T>(Func<T, bool> selector, bool useLinqToSql = DefaultBehaviorUseLinqToSql) where T : class, new()
        {
            if (useLinqToSql)
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().First(i => selector.Invoke(i));
                });
            }
            else
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().AsEnumerable().First(selector);
                });
            }
        }

        public T First<T>() where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Table<T>().First();
            });
        }


        /// <summary>
        /// selector is a Func, not an Expression, so both branches bind to the in-memory LINQ
        /// operator and read every row. Throws InvalidOperationException when more than one row
        /// matches.
        /// </summary>
        public T SingleOrDefault<T>(Func<T, bool> selector, bool useLinqToSql = DefaultBehaviorUseLinqToSql) where T : class, new()
        {
            if (useLinqToSql)
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().SingleOrDefault(selector);
                });
            }
            else
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().AsEnumerable().SingleOrDefault(selector);
                });
            }
        }

        /// <summary>
        /// Returns null for an empty table and throws InvalidOperationException when the table has
        /// more than one row.
        /// </summary>
        public T SingleOrDefault<T>() where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Table<T>().SingleOrDefault();
            });
        }

        /// <summary>
        /// As with SingleOrDefault, both branches filter in memory. Throws unless exactly one row
        /// matches.
        /// </summary>
        public T Single<T>(Func<T, bool> selector, bool useLinqToSql = DefaultBehaviorUseLinqToSql) where T : class, new()
        {
            if (useLinqToSql)
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().Single(selector);
                });
            }
            else
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().AsEnumerable().Single(selector);
                });
            }
        }

        public T Single<T>() where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Table<T>().Single();
            });
        }

        /// <summary>
        /// selector is a Func, so both branches enumerate rows in memory until the first match.
        /// </summary>
        public bool Any<T>(Func<T, bool> selector, bool useLinqToSql = DefaultBehaviorUseLinqToSql) where T : class, new()
        {
            if (useLinqToSql)
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().Any(selector);
                });
            }
            else
            {
                return DoAction(() =>
                {
                    return _underlyingConnection.Table<T>().AsEnumerable().Any(selector);
                });
            }
        }

        public bool Any<T>() where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Table<T>().Any();
            });
        }

        public int Insert<T>(T value) where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Insert(value);
            });
        }

        /// <summary>
        /// The true argument asks sqlite-net to run all inserts in one transaction, so a failing
        /// row rolls back the whole batch.
        /// </summary>
        public int InsertAll<T>(IEnumerable<T> value) where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.InsertAll(value, true);
            });
        }

        /// <summary>
        /// Replaces an existing row with the same primary key, or inserts a new one.
        /// </summary>
        public int InsertOrReplace<T>(T value) where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.InsertOrReplace(value);
            });
        }

        public int Update<T>(T value) where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Update(value);
            });
        }

        public int DeleteAll<T>() where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.DeleteAll<T>();
            });
        }

        /// <summary>
        /// The rows are loaded and filtered in memory, then deleted one by one by primary key.
        /// </summary>
        public int Delete<T>(Func<T, bool> selector) where T : class, new()
        {
            return DoAction(() =>
            {
                // ToList finishes reading the table before any delete starts on the same
                // connection. Sum adds up the per-row counts returned by Delete.
                return _underlyingConnection.Table<T>().AsEnumerable().Where(selector).ToList().Sum(i => _underlyingConnection.Delete(i));
            });
        }

        public int Delete<T>(Guid primaryKey) where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Delete<T>(primaryKey);
            });
        }

        public int Delete(object o)
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Delete(o);
            });
        }

        public CreateTableResult CreateTable<T>() where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.CreateTable<T>();
            });
        }

        /// <summary>
        /// columnNames comes last as params so callers can list columns inline. The arguments are
        /// reordered to match the wrapped CreateIndex call.
        /// </summary>
        public int CreateIndex(string indexName, string tableName, bool isUnique, params string[] columnNames)
        {
            return DoAction(() =>
            {
                return _underlyingConnection.CreateIndex(indexName, tableName, columnNames, isUnique);
            });
        }

        public int Count<T>() where T : class, new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Table<T>().Count();
            });
        }

        /// <summary>
        /// Runs the SQL text as given, with no parameters, under the same lock and retry rules as
        /// the other operations.
        /// </summary>
        public List<T> Query<T>(string sql) where T : new()
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Query<T>(sql);
            });
        }

        /// <summary>
        /// Returns the count reported by the wrapped Execute call.
        /// </summary>
        public int Execute(string sql)
        {
            return DoAction(() =>
            {
                return _underlyingConnection.Execute(sql);
            });
        }

        /// <summary>
        /// Closes the underlying connection. Disposing of Connection releases the database lock as well.
        /// </summary>
        public void Dispose()
        {
            _underlyingConnection.Dispose();
        }

        /// <summary>
        /// Covariant delegate that the lambdas in this class convert to, so DoAction can be generic
        /// over the return type.
        /// </summary>
        private delegate TReturn RetryableDatabaseAction<out TReturn>();
    }
}
