using System;
using System.Collections.Generic;
using SimpleJson;

namespace FenriRix {
	public class TaltatroPermission {

		/// <summary>
		/// Read and write are separate bits in one int. An entry with both holds 0x3, and revoking
		/// write from it leaves 0x2.
		/// </summary>
		public static readonly int PERMISSION_READ = 0x2;
		public static readonly int PERMISSION_WRITE = 0x1;

		/// <summary>
		/// Null until setDefaultPermission is called.
		/// </summary>
		private static TaltatroPermission defaultPermission;

		public TaltatroPermission ()
		{
			userPermissions = new Dictionary<string, int> ();
			groupPermissions = new Dictionary<string, int> ();
		}

		public static TaltatroPermission getDefaultPermission ()
		{
			return defaultPermission;
		}

		public static void setDefaultPermission (TaltatroPermission permission)
		{
			defaultPermission = permission;
		}

		/**
* Set the permission for the user to read
*
* @param id
* @param flag true to grant the permission, false to revoke
*/
		public void setUserReadPermission (string id, bool flag)
		{
			setPermission (true, id, PERMISSION_READ, flag);
		}

		/**
* Set the permission for the user to write
*
* @param id
* @param flag true to grant the permission, false to revoke
*/
		public void setUserWritePermission (string id, bool flag)
		{
			setPermission (true, id, PERMISSION_WRITE, flag);
		}

		/**
* Set the permission for the group of users to read
*
* @param id the id of the group
* @param flag true to grant the permission, false to revoke
*/
		public void setGroupReadPermission (string id, bool flag)
		{
			setPermission (false, id, PERMISSION_READ, flag);
		}

		/**
* Set the default permission for the public read access
*
* @param flag
*/
		public void setPublicReadPermission (bool flag)
		{
			if (flag)
				publicPermission |= PERMISSION_READ;
			else
				publicPermission &= ~PERMISSION_READ;
		}

		/**
* Set the default permission for the public write access
*
* @param flag
*/
		public void setPublicWritePermission (bool flag)
		{
			if (flag)
				publicPermission |= PERMISSION_WRITE;
			else
				publicPermission &= ~PERMISSION_WRITE;
		}

		/**
* Set the permission for the group of users to write
*
* @param id the id of the group
* @param flag true to grant the permission, false to revoke
*/
		public void setGroupWritePermission (string id, bool flag)
		{
			setPermission (false, id, PERMISSION_WRITE, flag);
		}

		/// <summary>
		/// The user and group setters share this. An id with no entry starts from 0, so revoking on
		/// an unknown id still stores an entry of 0, which toJson then omits. A null id throws from
		/// the dictionary.
		/// </summary>
		private void setPermission (bool isUser, string id, int mask, bool flag)
		{
			// Only the read goes through cache. The write below picks the dictionary again by
			// isUser.
			Dictionary<string,int> cache = isUser ? userPermissions : groupPermissions;
			int permission = 0;
			if (!cache.TryGetValue (id, out permission))
				permission = 0;

			if (flag)
				permission |= mask;
			else
				permission &= ~mask;

			if (isUser) {
				// Remove then Add replaces any existing value for id.
				if (userPermissions.ContainsKey (id))
					userPermissions.Remove (id);
				userPermissions.Add (id, permission); 
			} else {
				if (groupPermissions.ContainsKey (id))
					groupPermissions.Remove (id);
				groupPermissions.Add (id, permission);
			}
		}

		private string mCreator;

		public string Creator {
			set {
				this.mCreator = value;
			}
			get { return this.mCreator;}
		}


		/// <summary>
		/// Zero by default, meaning no public read or write.
		/// </summary>
		private int publicPermission;
		private Dictionary<string,int> userPermissions;
		private Dictionary<string,int> groupPermissions;

		/// <summary>
		/// Only granted flags are written. "pr" and "pw" appear only as true. Each id is listed
		/// under "ur"/"uw" or "gr"/"gw" for every bit it holds, so one id can appear in both lists.
		/// Any exception is logged and null is returned.
		/// </summary>
		public JsonObject toJson ()
		{
			JsonObject jobj = new JsonObject ();
			try {
				if (mCreator != null) {
					jobj.Add ("creator", mCreator);
				}
				if (publicPermission != 0) {
					if ((publicPermission & PERMISSION_READ) != 0) {
						jobj.Add ("pr", true);
					}
					if ((publicPermission & PERMISSION_WRITE) != 0) {
						jobj.Add ("pw", true);
					}
				}
				int size = userPermissions.Count;
				if (size > 0) {
					JsonArray jUR = new JsonArray ();
					JsonArray jUW = new JsonArray ();
					foreach (KeyValuePair<string,int> entry in userPermissions) {
						int p = entry.Value;
						if ((p & PERMISSION_READ) != 0) {
							jUR.Add (entry.Key);
						}
						if ((p & PERMISSION_WRITE) != 0) {
							jUW.Add (entry.Key);
						}
					}
					if (jUR.Count > 0)
						jobj.Add ("ur", jUR);
					if (jUW.Count > 0)
						jobj.Add ("uw", jUW);
				}
				size = groupPermissions.Count;
				if (size > 0) {
					JsonArray jGR = new JsonArray ();
					JsonArray jGW = new JsonArray ();
					foreach (KeyValuePair<string,int> entry in groupPermissions) {
						int p = entry.Value;
						if ((p & PERMISSION_READ) != 0) {
							jGR.Add (entry.Key);
						}
						if ((p & PERMISSION_WRITE) != 0) {
							jGW.Add (entry.Key);
						}
					}
					if (jGR.Count > 0)
						jobj.Add ("gr", jGR);
					if (jGW.Count > 0)
						jobj.Add ("gw", jGW);
				}
				return jobj;
			} catch (Exception e) {
				TaltatroLog.log (e.ToString ());
				return null;
			}
		}

		/// <summary>
		/// Reverses toJson, so an absent key leaves that permission ungranted. A value of the wrong
		/// type (a non-bool flag, a non-string id or a non-array list) or a null jobj throws. The
		/// whole result is then null rather than a partial permission.
		/// </summary>
		public static TaltatroPermission fromJson (JsonObject jobj)
		{
			try {
				TaltatroPermission taltatroPermission = new TaltatroPermission ();
				object o;
				if (jobj.TryGetValue ("creator", out o))
					taltatroPermission.Creator = (string)o;

				if (jobj.TryGetValue ("pr", out o))
					taltatroPermission.setPublicReadPermission ((bool)o);
				if (jobj.TryGetValue ("pw", out o))
					taltatroPermission.setPublicWritePermission ((bool)o);

				if (jobj.TryGetValue ("ur", out o)) {
					JsonArray array = (JsonArray)o;
					array.ForEach ((id) => {
						taltatroPermission.setUserReadPermission ((string)id, true);
					});
				}

				if (jobj.TryGetValue ("uw", out o)) {
					JsonArray array = (JsonArray)o;
					array.ForEach ((id) => {
						taltatroPermission.setUserWritePermission ((string)id, true);
					});
				}

				if (jobj.TryGetValue ("gr", out o)) {
					JsonArray array = (JsonArray)o;
					array.ForEach ((id) => {
						taltatroPermission.setGroupReadPermission ((string)id, true);
					});
				}

				if (jobj.TryGetValue ("gw", out o)) {
					JsonArray array = (JsonArray)o;
					array.ForEach ((id) => {
						taltatroPermission.setGroupWritePermission ((string)id, true);
					});
				}

				return taltatroPermission;
			} catch (Exception e) {
				TaltatroLog.log (e.ToString ());
				return null;
			}
		}
	}
}
