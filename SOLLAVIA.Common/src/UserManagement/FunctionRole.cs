/*
 * Models a functional role with its validation type, role type, restriction attributes and user
 * types, plus nested category, subcategory and lookup types loaded from records. AddAttribute,
 * RemoveAttribute, AddUserType and RemoveUserType update the live dictionaries, record the net
 * changes in the added and removed dictionaries, then set Modified. Setting Modified to false
 * empties those change records, which marks the current state as saved. The static lookup
 * dictionaries are shared by all roles and must be filled before ValidationData or TypeData is
 * read.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SOLLAVIA.Common.UserManagement
{
	public class FunctionRole : DBObject
	{
		public class Category : DBObject
		{
			public Category() {}

			public Category(IDataRecord record)
			{
				this.ID = (int)record["PK Category ID"];
				this.Name = record["Category Name"].ToString();
			}

			/// <summary>
			/// Conflict means exactly one of the two is the all-categories entry; two named
			/// entries, or two all entries, do not conflict.
			/// </summary>
			public bool RestricitonsConflict(Category category)
			{
				if (category.Name == Constants.ALL_CATEGORIES && this.Name != Constants.ALL_CATEGORIES)
					return true;
				else if (this.Name == Constants.ALL_CATEGORIES && category.Name != Constants.ALL_CATEGORIES)
					return true;
				else
					return false;
			}
		}

		public class Subcategory : DBObject
		{
			private Category parent;
			public string FullName
			{
				get
				{
					if (this.Parent != null)
						return this.Parent.Name + Constants.SEPARATOR + this.Name;
					else
						return this.Name;
				}
			}

			public Category Parent
			{
				get { return parent; }
				set { parent = value; }
			}

			/// <summary>
			/// Defaults to true for subcategories built without a record.
			/// </summary>
			private bool customSubcategory = true;
			public bool CustomSubcategory
			{
				get { return customSubcategory; }
				set { customSubcategory = value; }
			}

			private int order=0;
			public int Order
			{
				get { return order; }
				set { this.order = value; }
			}

			private int imageIndex = 0;

			public int ImageIndex
			{
				get { return imageIndex; }
				set { imageIndex = value; }
			}

			public Subcategory() {}

			public Subcategory(IDataRecord record)
			{
				this.ID = (int)record["PK Subcategory ID"];
				this.Name = record["Subcategory Name"].ToString();
				// The parent category is read from the same record, so that record must also carry
				// the category key and name columns.
				this.parent = new Category(record);
				// The flag is read through its text: 1 gives true, any other integer gives false,
				// and non-numeric text or DBNull (which prints "") makes int.Parse throw.
				this.customSubcategory = int.Parse(record["Custom Subcategory"].ToString()) == 1;
				this.order = (int)record["Order"];
				this.imageIndex = (int)record["Image Index"];
			}

			/// <summary>
			/// Same rule as for categories, applied to the all-subcategories name.
			/// </summary>
			public bool RestricitonsConflict(Subcategory subcategory)
			{
				if (subcategory.Name == Constants.ALL_SUBCATEGORIES && this.Name != Constants.ALL_SUBCATEGORIES)
					return true;
				else if (subcategory.Name != Constants.ALL_SUBCATEGORIES && this.Name == Constants.ALL_SUBCATEGORIES)
					return true;
				else
					return false;
			}
		}

		public class ValidationTypeData
		{
			int id;
			public int ID
			{
				get
				{
					return this.id;
				}
			}
			string name;
			public ValidationType Type
			{
				get
				{
					// Parsed from the stored name on each read; a name that is not a member of the
					// enum makes Enum.Parse throw.
					return (ValidationType)Enum.Parse(typeof(ValidationType), this.name);
				}
			}
			string visibleName;
			public string VisibleName
			{
				get
				{
					return this.visibleName;
				}
			}
			public ValidationTypeData(IDataRecord record)
			{
				this.id = (int)record["PK Functional Role Validation Type ID"];
				this.name = record["Validation Type Name"].ToString();
				this.visibleName = record["Validation Type Visible Name"].ToString();
			}
		}

		public class FunctionRoleTypeData
		{
			int id;
			public int ID
			{
				get
				{
					return this.id;
				}
			}
			string name;
			public FunctionRoleType Type
			{
				get
				{
					return (FunctionRoleType)Enum.Parse(typeof(FunctionRoleType), this.name);
				}
			}
			string visibleName;
			public string VisibleName
			{
				get
				{
					return this.visibleName;
				}
			}
			public FunctionRoleTypeData(IDataRecord record)
			{
				this.id = (int)record["PK Functional Role Type ID"];
				this.name = record["Functional Role Type Name"].ToString();
				this.visibleName = record["Functional Role Type Visible Name"].ToString();
			}
		}

		public enum ValidationType
		{
			NeedsValidation,
			Validates,
			DoesNotNeedValidation
		}

		public enum FunctionRoleType
		{
			Administrator,
			Regulator,
			Licensee,
			PublicBody,
			Guest,
			Other
		}

		/// <summary>
		/// Used by the parameterless constructor for new roles.
		/// </summary>
		public static ValidationType DefaltValidation
		{
			get
			{
				return ValidationType.NeedsValidation;
			}
		}

		public static FunctionRoleType DefaltType
		{
			get
			{
				return FunctionRoleType.Other;
			}
		}

		/// <summary>
		/// Static and shared by every role; it is null until assigned, so reading ValidationData
		/// fails until it is filled.
		/// </summary>
		static Dictionary<ValidationType, ValidationTypeData> validationTypesDictionary;
		public static Dictionary<ValidationType, ValidationTypeData> ValidationTypesDictionary
		{
			get { return FunctionRole.validationTypesDictionary; }
			set { FunctionRole.validationTypesDictionary = value; }
		}

		static Dictionary<string, ValidationType> validationTypesDictionaryByName;
		public static Dictionary<string, ValidationType> ValidationTypeNamesDictionary
		{
			get { return FunctionRole.validationTypesDictionaryByName; }
			set { FunctionRole.validationTypesDictionaryByName = value; }
		}
	
		static Dictionary<FunctionRoleType, FunctionRoleTypeData> functionRoleTypesDictionary;
		public static Dictionary<FunctionRoleType, FunctionRoleTypeData> FunctionRoleTypesDictionary
		{
			get { return FunctionRole.functionRoleTypesDictionary; }
			set { FunctionRole.functionRoleTypesDictionary = value; }
		}
	
		ValidationType validationType;
		public ValidationType Validation
		{
			get { return validationType; }
			set
			{
				validationType = value;
				// Changing the validation type marks the role modified without recording anything
				// in the change dictionaries.
				this.Modified = true;
			}
		}

		public ValidationTypeData ValidationData
		{
			get
			{
				// Throws KeyNotFoundException when the dictionary lacks this role's validation
				// type.
				return FunctionRole.validationTypesDictionary[this.validationType];
			}
		}

		Dictionary<string, FunctionRoleAttribute> attributes = new Dictionary<string, FunctionRoleAttribute>();
		public Dictionary<string, FunctionRoleAttribute> Attributes
		{
			get { return attributes; }
			set { attributes = value; }
		}

		Dictionary<string, FunctionRoleAttribute> addedAttributes = new Dictionary<string, FunctionRoleAttribute>();
		public Dictionary<string, FunctionRoleAttribute> AddedAttributes
		{
			get { return addedAttributes; }
			set { addedAttributes = value; }
		}

		Dictionary<string, FunctionRoleAttribute> removedAttributes = new Dictionary<string, FunctionRoleAttribute>();
		public Dictionary<string, FunctionRoleAttribute> RemovedAttributes
		{
			get { return removedAttributes; }
		}

		Dictionary<string, UserTypeData> addedUserTypes = new Dictionary<string, UserTypeData>();
		public Dictionary<string, UserTypeData> AddedUserTypes
		{
			get { return addedUserTypes; }
		}

		Dictionary<string, UserTypeData> removedUserTypes = new Dictionary<string, UserTypeData>();
		public Dictionary<string, UserTypeData> RemovedUserTypes
		{
			get { return removedUserTypes; }
		}

		bool modified = false;
		public bool Modified
		{
			get { return modified; }
			set
			{
				// Only a false value clears the change records; setting true keeps whatever adds
				// and removals are pending.
				if (!value)
				{//clear the lists
					this.RemovedAttributes.Clear();
					this.AddedAttributes.Clear();
					this.RemovedUserTypes.Clear();
					this.AddedUserTypes.Clear();
				}
				modified = value;
			}
		}

		Dictionary<string, UserTypeData> userTypes = new Dictionary<string, UserTypeData>();
		public Dictionary<string, UserTypeData> UserTypes
		{
			get { return userTypes; }
			set { userTypes = value; }
		}

		FunctionRoleType type;
		public FunctionRoleType Type
		{
			get { return type; }
		}
		
		public FunctionRoleTypeData TypeData
		{
			get
			{
				return FunctionRole.functionRoleTypesDictionary[this.type];
			}
		}

		public FunctionRole()
		{
			this.validationType = FunctionRole.DefaltValidation;
			this.type = FunctionRole.DefaltType;
		}

		/// <summary>
		/// Both enum values come from their stored names, so an unknown name throws during
		/// construction.
		/// </summary>
		public FunctionRole(IDataRecord record)
		{
			this.ID = (int)record["PK Functional Role ID"];
			this.Name = record["Functional Role Name"].ToString();
			this.validationType = (ValidationType)Enum.Parse(typeof(ValidationType), record["Validation Type Name"].ToString());
			this.type = (FunctionRoleType)Enum.Parse(typeof(FunctionRoleType), record["Functional Role Type Name"].ToString());
		}

		public bool ContainsCategoryRestriction(string catregoryName)
		{
			// Matches by category name, not ID, and looks at the current attributes only.
			foreach (FunctionRoleAttribute attribute in this.attributes.Values)
			{
				if (attribute.Category.Name == catregoryName)
					return true;
			}
			return false;
		}

		public bool ContainsSubcategoryRestriction(Category category, string subcatregoryName)
		{
			foreach (FunctionRoleAttribute attribute in this.attributes.Values)
			{
				if (attribute.Category.Name == category.Name && attribute.Subcategory.Name == subcatregoryName)
				return true;
			}
			return false;
		}

		public bool ContainsMaskRestriction(Category category, Subcategory subcategory, string maskName)
		{
			foreach (FunctionRoleAttribute attribute in this.attributes.Values)
			{
				if (attribute.Category.Name == category.Name && attribute.Subcategory.Name == subcategory.Name && attribute.Mask.Name == maskName)
					return true;
			}
			return false;
		}

		public bool ValidateNewAttribute(FunctionRoleAttribute newAttribute, ref string returnMessage)
		{
			// The duplicate check comes first, so an attribute that is already present reports
			// EXISTS even if it would also conflict. Both dictionaries are keyed by the
			// attribute's ToString text.
			if (this.Attributes.ContainsKey(newAttribute.ToString()))
			{
				returnMessage = Messages.FUNCTION_ROLE_ATTRIBUTE_EXISTS;
				return false;
			}
			else if (RestricitonsConflict(newAttribute))
			{
				returnMessage = Messages.FUNCTION_ROLE_ATTRIBUTE_CONFLICT;
				return false;
			}
			return true;
		}

		bool RestricitonsConflict(FunctionRoleAttribute newAttribute)
		{
			foreach (FunctionRoleAttribute attribute in this.Attributes.Values)
			{
				// The new attribute decides the conflict against each existing one in turn, and
				// the first conflict stops the scan.
				if (newAttribute.RestricitonsConflict(attribute))
				{
					return true;
				}
			}
			return false;
		}

		public bool AddAttribute(FunctionRoleAttribute newAttribute, ref string returnMessage)
		{
			bool retValue = this.ValidateNewAttribute(newAttribute, ref returnMessage);
			if (retValue)
			{
				// Because ToString text is the key in both dictionaries, two attributes with the
				// same text count as one.
				AddedAttributes.Add(newAttribute.ToString(), newAttribute);
				this.Attributes.Add(newAttribute.ToString(), newAttribute);
				this.Modified = true;
			}
			return retValue;
		}

		public bool RemoveAttribute(FunctionRoleAttribute removedAttribute, ref string returnMessage)
		{
			// Removing an attribute added since the last save only cancels that add; only an
			// attribute that was already there is recorded as removed. For example, adding A and
			// then removing A leaves A in neither change dictionary.
			if (this.AddedAttributes.ContainsKey(removedAttribute.ToString()))
				this.AddedAttributes.Remove(removedAttribute.ToString());
			else
				this.RemovedAttributes.Add(removedAttribute.ToString(), removedAttribute);
			// Dictionary.Remove returns false rather than throwing when the key is absent.
			this.Attributes.Remove(removedAttribute.ToString());
			this.Modified = true;
			return true;
		}

		public bool AddUserType(UserTypeData newUserType, ref string returnMessage)
		{
			// This throws if a user type with the same VisibleName is already present, before
			// anything is recorded.
			this.UserTypes.Add(newUserType.VisibleName, newUserType);
			// Re-adding a user type that was removed since the last save cancels the pending
			// removal instead of recording an add.
			if (this.RemovedUserTypes.ContainsKey(newUserType.VisibleName))
				this.RemovedUserTypes.Remove(newUserType.VisibleName);
			else
				this.AddedUserTypes.Add(newUserType.VisibleName, newUserType);
			this.Modified = true;
			return true;
		}

		public bool RemoveUserType(UserTypeData removedUserType, ref string returnMessage)
		{
			// ValidateRemoveUserType always returns true, so removal always proceeds and
			// returnMessage is left untouched.
			bool retValue = this.ValidateRemoveUserType(removedUserType, ref returnMessage);
			if (retValue)
			{
				if (this.AddedUserTypes.ContainsKey(removedUserType.VisibleName))
					this.AddedUserTypes.Remove(removedUserType.VisibleName);
				else
					this.RemovedUserTypes.Add(removedUserType.VisibleName, removedUserType);
				this.UserTypes.Remove(removedUserType.VisibleName);
				this.Modified = true;
			}
			return retValue;
		}

		bool ValidateRemoveUserType(UserTypeData removedUserType, ref string returnMessage)
		{
			return true;
		}

		public FunctionRoleAttribute GetAttributeByIndex(int index)
		{
			FunctionRoleAttribute retValue = null;
			// Walks the attributes in dictionary enumeration order until the position equals
			// index. With three attributes, index 1 returns the second one, while index 3 passes
			// the guard, finds no match and returns null; a negative index also returns null.
			if (this.attributes.Count >= index)
			{
				int pos = 0;
				foreach (KeyValuePair<string, FunctionRoleAttribute> pair in this.attributes)
				{
					if (pos == index)
					{
						retValue = pair.Value;
						break;
					}
					pos++;
				}
			}
			return retValue;
		}
	}
}
