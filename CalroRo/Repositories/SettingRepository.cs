/*
 * Serves the settings stored in a DBContext and caches one repository per context. GetInstance
 * lazily creates and reuses that repository. Settings returns the context's settings as a query
 * through an identity projection, and the write methods forward each setting to the context.
 */
using System.Collections.Generic;
using System.Linq;
using DalsaLor.Models;

namespace DalsaLor.Repositories
{
    internal class SettingRepository
    {
        private DBContext _Context;
        private static Dictionary<DBContext, SettingRepository> _Instances = new Dictionary<DBContext, SettingRepository>();

        /// <summary>
        /// If context is null, DBContext.GetInstance() is used, and later calls with that same
        /// context get back the repository cached here.
        /// </summary>
        public static SettingRepository GetInstance(DBContext context = null)
        {
            if (context == null)
            {
                context = DBContext.GetInstance();
            }

            if (!_Instances.ContainsKey(context))
            {
                _Instances[context] = new SettingRepository(context);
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
        private SettingRepository(DBContext context)
        {
            _Context = context;
        }

        public IQueryable<Setting> Settings()
        {
            return _Context.Settings.AsQueryable().Select(b => b);
        }

        public void InsertSetting(Setting setting)
        {
            _Context.Insert(setting);
        }

        public void UpdateSetting(Setting setting)
        {
            _Context.Update(setting);
        }

        public void DeleteSetting(Setting setting)
        {
            _Context.Delete(setting);
        }
    }
}
