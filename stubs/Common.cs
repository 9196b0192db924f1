// Stand-in for the maker's Talrenia.Common library: only the members this product calls.
using System.Collections;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Talrenia.Common.Models
{
    public interface IContact<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey IDContact { get; set; }
        string UserID { get; set; }
        string EmailAddress { get; set; }
    }
}

namespace Talrenia.Common.EFCore
{
    /// <summary>
    /// Rows of an EF Core DbSet seen through the interface T; queries run against the database.
    /// </summary>
    public class GenericDbSet<T> : IQueryable<T> where T : class
    {
        private readonly IQueryable<T> query;
        private readonly DbContext context;
        private readonly Func<T> create;

        private GenericDbSet(IQueryable<T> query, DbContext context, Func<T> create)
        {
            this.query = query;
            this.context = context;
            this.create = create;
        }

        public static GenericDbSet<T> Of<TEntity>(DbSet<TEntity> set) where TEntity : class, T, new()
            => new(set, set.GetService<ICurrentDbContext>().Context, () => new TEntity());

        public T New() => create();
        public void Add(T item) => context.Add(item);
        public void Remove(T item) => context.Remove(item);
        public void RemoveRange(IEnumerable<T> items) => context.RemoveRange(items);

        public Type ElementType => typeof(T);
        public Expression Expression => query.Expression;
        public IQueryProvider Provider => query.Provider;
        public IEnumerator<T> GetEnumerator() => query.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
