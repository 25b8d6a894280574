/*
 * Tracks which log hashes have already been written once, in one set for the whole app and one for
 * the current user, and writes a set back to storage through its DAO each time it changes. The app
 * set is loaded in the constructor; the user set is loaded by SetUserId, and until a non-null user
 * id is set, per-user checks return false.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Sydenor.Backend.Logging
{
    [UsedImplicitly]
    public class LogOnceManager
    {
        private LogOncePerUserDao userDao;
        private readonly LogOncePerAppDao appDao;
        private readonly HashSet<int> loggedPerApp = new HashSet<int>();
        private HashSet<int> loggedPerUser;

        public LogOnceManager()
        {
            appDao = new LogOncePerAppDao();

            LoadAppDao();
        }

        public void SetUserId(string userId)
        {
            // A null id drops the user DAO, which leaves loggedPerUser null and turns per-user
            // checks off.
            userDao = userId == null ? null : new LogOncePerUserDao(userId);

            LoadUserDao();
        }

        public bool CheckAndAddLogPerUser(int hash)
        {
            if (userDao == null) return false;
            // Safe to dereference because a non-null userDao always comes with a set from Load,
            // which never returns null.
            if (loggedPerUser.Contains(hash)) return false;

            loggedPerUser.Add(hash);
            // Saving on every new hash keeps storage in step, at the cost of one write per
            // first-time message.
            SaveUserDao();
            return true;
        }

        public void ClearUserHashes()
        {
            loggedPerUser?.Clear();
            SaveUserDao();
        }

        public bool CheckAndAddLogPerApp(int hash)
        {
            if (loggedPerApp.Contains(hash)) return false;

            loggedPerApp.Add(hash);
            SaveAppDao();
            return true;
        }

        public void ClearAppHashes()
        {
            loggedPerApp.Clear();
            SaveAppDao();
        }

        private void LoadUserDao()
        {
            loggedPerUser = userDao?.Load();
        }

        private void SaveUserDao()
        {
            userDao?.Save(loggedPerUser);
        }

        private void LoadAppDao()
        {
            // UnionWith merges the stored hashes into the existing readonly set instance.
            loggedPerApp.UnionWith(appDao.Load());
        }

        private void SaveAppDao()
        {
            appDao?.Save(loggedPerApp);
        }
    }
}
