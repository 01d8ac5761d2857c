/*
 * Gives access to stored bookmarks through a DBContext and caches one repository per context
 * object. GetInstance hands out that cached repository and creates it on the first request for a
 * context. Querying, inserting, updating and deleting all pass straight through to the same
 * context.
 */
using System.Collections.Generic;
using System.Linq;
using DalsaLor.Models;

namespace DalsaLor.Repositories
{
    internal class BookmarkRepository
    {
        private static Dictionary<DBContext, BookmarkRepository> _Instances = new Dictionary<DBContext, BookmarkRepository>();
        private DBContext _Context;

        /// <summary>
        /// A null argument falls back to DBContext.GetInstance(), so callers that pass no context
        /// share the repository of that default context.
        /// </summary>
        public static BookmarkRepository GetInstance(DBContext context = null)
        {
            if (context == null)
            {
                context = DBContext.GetInstance();
            }

            if (!_Instances.ContainsKey(context))
            {
                _Instances[context] = new BookmarkRepository(context);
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
        private BookmarkRepository(DBContext context)
        {
            _Context = context;
        }

        public IQueryable<Bookmark> Bookmarks()
        {
            return _Context.Bookmarks.AsQueryable();
        }

        public void InsertBookmark(Bookmark bookmark)
        {
            _Context.Insert(bookmark);
        }

        public void UpdateBookmark(Bookmark bookmark)
        {
            _Context.Update(bookmark);
        }

        public void DeleteBookmark(Bookmark bookmark)
        {
            _Context.Delete(bookmark);
        }
    }
}
