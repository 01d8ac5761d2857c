/*
 * Wraps the content items held by a DBContext and keeps a single repository for each context.
 * GetInstance creates the repository lazily and reuses it afterwards. The query returns the
 * context's content as IQueryable, and the insert, update and delete methods forward to the
 * context unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using DalsaLor.Models;

namespace DalsaLor.Repositories
{
    internal class ContentRepository
    {
        private static Dictionary<DBContext, ContentRepository> _Instances = new Dictionary<DBContext, ContentRepository>();
        private DBContext _Context;

        /// <summary>
        /// When no context is given, DBContext.GetInstance() supplies one, and that context is then
        /// the dictionary key under which the repository is cached.
        /// </summary>
        public static ContentRepository GetInstance(DBContext context = null)
        {
            if (context == null)
            {
                context = DBContext.GetInstance();
            }

            if (!_Instances.ContainsKey(context))
            {
                _Instances[context] = new ContentRepository(context);
            }

            return _Instances[context];
        }

        public DBContext Context
        {
            get
            {
                return _Context;
            }
        }

        //Constructor
        private ContentRepository(DBContext context)
        {
            _Context = context;
        }

        public IQueryable<Content> Content()
        {
            return _Context.Content.AsQueryable();
        }

        public void InsertContent(Content content)
        {
            _Context.Insert(content);
        }

        public void UpdateContent(Content content)
        {
            _Context.Update(content);
        }

        public void DeleteContent(Content content)
        {
            _Context.Delete(content);
        }
    }
}
