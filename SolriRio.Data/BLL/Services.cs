/*
 * Generic add, update and load of entities, each call opening and disposing its own
 * SolriRioContext, with empty subclasses for Member, SystemConfiguration and WordBook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SolriRio.Data.IBLL;

namespace SolriRio.Data.BLL
{
    /// <summary>
    /// 每次调用使用自己的数据库上下文，返回已取出的数据
    /// </summary>
    public class BaseService<T> : IBaseService<T> where T : class
    {
        public IEnumerable<T> LoadEntity(Expression<Func<T, bool>> where)
        {
            using (var db = new SolriRioContext())
            {
                // ToList runs the query before the context is disposed; the entities returned are
                // not tracked by any context.
                return db.Set<T>().Where(where).ToList();
            }
        }

        public void AddEntity(T entity)
        {
            AddEntities(new[] { entity });
        }

        public void AddEntities(T[] entities)
        {
            using (var db = new SolriRioContext())
            {
                db.AddRange(entities);
                // SaveChanges writes generated keys back, so an added entity has its Id
                // afterwards.
                db.SaveChanges();
            }
        }

        public void UpdateEntity(T entity)
        {
            UpdateEntities(new[] { entity });
        }

        public void UpdateEntities(T[] entities)
        {
            using (var db = new SolriRioContext())
            {
                // UpdateRange attaches the entities, which come from an earlier context, and marks
                // all their properties modified, so every column is written.
                db.UpdateRange(entities);
                db.SaveChanges();
            }
        }
    }

    public class MemberService : BaseService<Member>, IMemberService { }

    public class SystemConfigurationService : BaseService<SystemConfiguration>, ISystemConfigurationService { }

    public class WordBookService : BaseService<WordBook>, IWordBookService { }
}
