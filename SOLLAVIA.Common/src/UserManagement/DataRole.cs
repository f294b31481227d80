/*
 * Models a data role whose restriction attributes are keyed by their ToString text. Adding an
 * attribute first rejects duplicate keys and conflicts with the role's current attributes. Each
 * change is also recorded in an added or removed set, so the pending changes can be applied later.
 * Setting Modified to false discards both sets.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;

namespace SOLLAVIA.Common.UserManagement {
	public class DataRole:DBObject {
		private Dictionary<string,DataRoleAttribute> attributes=new Dictionary<string,DataRoleAttribute>();
		public Dictionary<string,DataRoleAttribute> Attributes { get { return attributes; } set { attributes=value; } }

		private Dictionary<string,DataRoleAttribute> addedAttributes=new Dictionary<string,DataRoleAttribute>();
		public Dictionary<string,DataRoleAttribute> AddedAttributes { get { return addedAttributes; } }

		private Dictionary<string,DataRoleAttribute> removedAttributes=new Dictionary<string,DataRoleAttribute>();
		public Dictionary<string,DataRoleAttribute> RemovedAttributes { get { return removedAttributes; } }

		private bool modified=false;
		/// <summary>
		/// Assigning false empties both change sets; assigning true leaves them intact.
		/// </summary>
		public bool Modified { get { return modified;  } set {
			if (!value) {
				RemovedAttributes.Clear();
				AddedAttributes.Clear();
			}
			modified=value;
		} }

		/// <summary>
		/// Checks for a duplicate key before checking for conflicts, and reports the first failure
		/// through returnMessage; on success the message is left unchanged.
		/// </summary>
		public bool ValidateNewAttribute(DataRoleAttribute newAttribute,ref string returnMessage) {
			if (Attributes.ContainsKey(newAttribute.ToString())) {
				returnMessage=Messages.DATA_ROLE_ATTRIBUTE_EXISTS;
				return false;
			}
			else if (RestricitonsConflict(newAttribute)) {
				returnMessage=Messages.DATA_ROLE_ATTRIBUTE_CONFLICT;
				return false;
			}
			else return true;
		}

		public bool ContainsRegionRestriction(string regionName) {
			foreach(DataRoleAttribute drAttribute in attributes.Values) {
				// Compares region names, so any attribute whose region has that name matches.
				if (drAttribute.Region.Name==regionName) return true;
			}
			return false;
		}

		public DataRole() {
		}

		public DataRole(IDataRecord record) {
			ID=(int)record["PK Data Role ID"];
			Name=record["Data Role Name"].ToString();
		}

		private bool RestricitonsConflict(DataRoleAttribute newAttribute) {
			foreach(DataRoleAttribute attribute in Attributes.Values) {
				if (newAttribute.RestricitonsConflict(attribute)) {
					return true;
				}
			}
			return false;
		}

		public bool AddAttribute(DataRoleAttribute newAttribute,ref string returnMessage) {
			bool isValid=ValidateNewAttribute(newAttribute,ref returnMessage);
			if (isValid) {
				// Validation has already rejected keys present in Attributes, so the Add calls
				// here do not meet that key.
				AddedAttributes.Add(newAttribute.ToString(),newAttribute);
				Attributes.Add(newAttribute.ToString(),newAttribute);
				Modified=true;
			}
			return isValid;
		}

		public bool RemoveAttribute(DataRoleAttribute removedAttribute,ref string returnMessage) {
			// Removing an attribute added since the last reset cancels the pending addition
			// instead of recording a removal; otherwise the removal is recorded. The method always
			// returns true.
			if (AddedAttributes.ContainsKey(removedAttribute.ToString())) AddedAttributes.Remove(removedAttribute.ToString()); else
			RemovedAttributes.Add(removedAttribute.ToString(),removedAttribute);
			Attributes.Remove(removedAttribute.ToString());
			Modified=true;
			return true;
		}

		public DataRoleAttribute GetAttributeByIndex(int index) {
			DataRoleAttribute result=null;
			// An index up to Count passes this check; Count itself and any negative index find no
			// entry and return null. Example: with 3 attributes, index 2 returns the third in
			// enumeration order, and 3 or 5 return null.
			if (!(attributes.Count<index)) {
				int tempIndex=0;
				foreach(KeyValuePair<string,DataRoleAttribute> item in attributes) {
					if (tempIndex==index) {
						result=item.Value;
						break;
					}
					tempIndex++;
				}
			}
			return result;
		}
	}
}
