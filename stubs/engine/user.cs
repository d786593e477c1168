// Stand-in for the engine's user: the signed-in userX row, its rights (rightX) and roles.
using System;
using System.Collections.Generic;

namespace stubs
{
    public class user : couserLib.Icolloa_user
    {
        readonly session owner;
        readonly AdoRecordset row;

        public user(session owner, AdoRecordset row) { this.owner = owner; this.row = row; }

        public int uid { get { return Convert.ToInt32(row.Fields["sid"].Value); } }
        public string name { get { return (string)row.Fields["name"].Value; } }

        /// <summary>
        /// A rightX row for this user, or for everyone (userX 0), on the object or on all objects
        /// of the type (objectSid 0), at the asked right or above, grants it.
        /// </summary>
        public int checkRightObject(string type, int sid, int right)
        {
            return Convert.ToInt32(owner.App.Dbs.Scalar("select count(*) from rightX where objectType=@p0 and objectSid in (@p1,0) and userX in (@p2,0) and rightX>=@p3", type, sid, uid, right));
        }

        /// <summary>
        /// 1 when one of the comma-separated roles is one of the user's (roleX), else 0.
        /// </summary>
        public int isRoleOf(string roles)
        {
            List<string> mine = new List<string>(("" + this["roleX"]).Split(','));
            foreach (string role in (roles ?? "").Split(','))
                if (role.Trim().Length > 0 && mine.Contains(role.Trim())) return 1;
            return 0;
        }

        public void set_profile(string name, object value) { owner.set_variable("profile." + name, value); }

        public dynamic this[string name]
        {
            get { int i = row.Names.FindIndex(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)); return i < 0 ? null : row.Rows[0][i]; }
        }
    }
}
