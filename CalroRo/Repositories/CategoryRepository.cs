/*
 * Reads and changes stored categories through a DBContext, with one repository cached per context
 * in a static dictionary. GetInstance returns the cached repository or creates it, and every data
 * method delegates to that repository's context.
 */
using System.Collections.Generic;
using System.Linq;
using DalsaLor.Models;

namespace DalsaLor.Repositories
{
    internal class CategoryRepository
    {
        private static Dictionary<DBContext, CategoryRepository> _Instances = new Dictionary<DBContext, CategoryRepository>();
        private DBContext _Context;

        /// <summary>
        /// A context seen before gets the same repository back; passing null uses
        /// DBContext.GetInstance() instead.
        /// </summary>
        public static CategoryRepository GetInstance(DBContext context = null)
        {
            if (context == null)
            {
                context = DBContext.GetInstance();
            }

            if (!_Instances.ContainsKey(context))
            {
                _Instances[context] = new CategoryRepository(context);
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
        private CategoryRepository(DBContext context)
        {
            _Context = context;
        }

        public IQueryable<Category> Categories()
        {
            return _Context.Categories.AsQueryable();
        }

        public Category Category(int id)
        {
            // Gives the first category whose ID equals id, or the type's default when no category
            // matches.
            return Categories().FirstOrDefault(c => c.ID == id);
        }

        public void InsertCategory(Category category)
        {
            _Context.Insert(category);
        }

        public void UpdateCategory(Category category)
        {
            _Context.Update(category);
        }

        public void DeleteCategory(Category category)
        {
            _Context.Delete(category);
        }
    }
}
