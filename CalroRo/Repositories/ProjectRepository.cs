/*
 * Offers the projects of a DBContext as a query, plus insert, update and delete calls that forward
 * to that context. GetInstance caches one repository per context and builds it only on the first
 * request for that context.
 */
using System.Collections.Generic;
using System.Linq;
using DalsaLor.Models;

namespace DalsaLor.Repositories
{
    internal class ProjectRepository
    {
        private static Dictionary<DBContext, ProjectRepository> _Instances = new Dictionary<DBContext, ProjectRepository>();
        private DBContext _Context;

        /// <summary>
        /// Omitting the context means DBContext.GetInstance() is used, so such callers all reach
        /// the same cached repository.
        /// </summary>
        public static ProjectRepository GetInstance(DBContext context = null)
        {
            if (context == null)
            {
                context = DBContext.GetInstance();
            }

            if (!_Instances.ContainsKey(context))
            {
                _Instances[context] = new ProjectRepository(context);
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
        private ProjectRepository(DBContext context)
        {
            _Context = context;
        }

        public IQueryable<Project> Projects()
        {
            return _Context.Projects.AsQueryable();
        }

        public void InsertProject(Project project)
        {
            _Context.Insert(project);
        }
        public void UpdateProject(Project project)
        {
            _Context.Update(project);
        }

        public void DeleteProject(Project project)
        {
            _Context.Delete(project);
        }
    }
}
