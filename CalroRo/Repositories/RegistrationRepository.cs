/*
 * Exposes stored registrations through a DBContext and keeps one cached repository per context.
 * GetInstance returns the cached repository, building it the first time a context is asked for,
 * and all reads and writes go to that repository's context.
 */
using System.Collections.Generic;
using System.Linq;
using DalsaLor.Models;

namespace DalsaLor.Repositories
{
    public class RegistrationRepository
    {
        private static Dictionary<DBContext, RegistrationRepository> _Instances = new Dictionary<DBContext, RegistrationRepository>();
        private DBContext _Context;

        /// <summary>
        /// A null context is swapped for DBContext.GetInstance() before the lookup, so the default
        /// context also gets exactly one repository.
        /// </summary>
        public static RegistrationRepository GetInstance(DBContext context = null)
        {
            if (context == null)
            {
                context = DBContext.GetInstance();
            }

            if (!_Instances.ContainsKey(context))
            {
                _Instances[context] = new RegistrationRepository(context);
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
        private RegistrationRepository(DBContext context)
        {
            _Context = context;
        }

        /// <summary>
        /// Returns the context's registrations as IQueryable, so callers can compose further query
        /// operators on them.
        /// </summary>
        public IQueryable<Registration> Registrations()
        {
            return _Context.Registrations.AsQueryable();
        }

        public void InsertRegistration(Registration registration)
        {
            _Context.Insert(registration);
        }

        public void UpdateRegistration(Registration registration)
        {
            _Context.Update(registration);
        }

        public void DeleteRegistration(Registration registration)
        {
            _Context.Delete(registration);
        }
    }
}
