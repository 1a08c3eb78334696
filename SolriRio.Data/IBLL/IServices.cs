/*
 * Contracts of BaseService: load by a predicate, add or update one entity or an array, with one
 * empty interface per entity type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SolriRio.Data.IBLL
{
    /// <summary>
    /// 实体的增改查
    /// </summary>
    public interface IBaseService<T> where T : class
    {
        IEnumerable<T> LoadEntity(Expression<Func<T, bool>> where);

        void AddEntity(T entity);

        void AddEntities(T[] entities);

        void UpdateEntity(T entity);

        void UpdateEntities(T[] entities);
    }

    public interface IMemberService : IBaseService<Member> { }

    public interface ISystemConfigurationService : IBaseService<SystemConfiguration> { }

    public interface IWordBookService : IBaseService<WordBook> { }
}
