using System.Collections.Generic;
using DalsaLor.Models;

namespace DalsaLor.Repositories
{
    internal class BookmarkRepository
    {
        private static Dictionary<DBContext, BookmarkRepository> _Instances = new Dictionary<DBContext, BookmarkRepository>();
        private DBContext _Context;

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

        public void InsertBookmark(Bookmark bookmark)
        {
        }

        public void UpdateBookmark(Bookmark bookmark)
        {

        }

        public void DeleteBookmark(Bookmark bookmark)
        {

        }
    }
}
