/*
 * Represents one function-role permission entry: a category, subcategory and mask plus view, add,
 * edit and delete flags, built from a single data record. The flags are exposed both as bools and
 * as permission characters. Conflict checking walks the three levels in order and compares a
 * deeper level only when the levels above share names.
 */
using System.Data;

namespace SOLLAVIA.Common.UserManagement
{
    public class FunctionRoleAttribute : DBObject
    {
        private FunctionRole.Category category;
        private FunctionRole.Subcategory subcategory;
        private Mask mask;

        private bool accessView = false;
        private bool accessAdd = false;
        private bool accessEdit = false;
        private bool accessDelete = false;

        public FunctionRole.Category Category
        {
            get { return category; }
            set { category = value; }
        }
        public FunctionRole.Subcategory Subcategory
        {
            get { return subcategory; }
            set { subcategory = value; }
        }
        public Mask Mask
        {
            get { return mask; }
            set { mask = value; }
        }

        public bool AccessView
        {
            get { return accessView; }
            set { accessView = value; }
        }
        public bool AccessAdd
        {
            get { return accessAdd; }
            set { accessAdd = value; }
        }
        public bool AccessEdit
        {
            get { return accessEdit; }
            set { accessEdit = value; }
        }
        public bool AccessDelete
        {
            get { return accessDelete; }
            set { accessDelete = value; }
        }


        public string CategoryName
        {
            get { return category.Name; }
        }

        public string SubcategoryName
        {
            get { return subcategory.Name; }
        }

        public string MaskName
        {
            get { return mask.Name; }
        }

        /// <summary>
        /// Each permission string maps its flag to one of two Constants characters: the
        /// existing-permission character when true, the not-existing one when false.
        /// </summary>
        public string AddPermission
        {
            get { return (accessAdd) ? Constants.EXISTING_PERMISSION_CHARACTER : Constants.NOT_EXISTING_PERMISSION_CHARACTER; }
        }

        public string EditPermission
        {
            get { return (accessEdit) ? Constants.EXISTING_PERMISSION_CHARACTER : Constants.NOT_EXISTING_PERMISSION_CHARACTER; }
        }

        public string DeletePermission
        {
            get { return (accessDelete) ? Constants.EXISTING_PERMISSION_CHARACTER : Constants.NOT_EXISTING_PERMISSION_CHARACTER; }
        }

        public string ViewPermission
        {
            get { return (accessView) ? Constants.EXISTING_PERMISSION_CHARACTER : Constants.NOT_EXISTING_PERMISSION_CHARACTER; }
        }

        public FunctionRoleAttribute() { }

        /// <summary>
        /// The four access columns are cast straight to bool, so a DBNull in any of them throws
        /// InvalidCastException. The same record is then handed to the Category, Subcategory and
        /// Mask constructors.
        /// </summary>
        public FunctionRoleAttribute(IDataRecord record)
        {         
            accessView	= (bool)record["View Access"];
            accessAdd = (bool)record["Add Access"];
            accessEdit = (bool)record["Edit Access"];
            accessDelete = (bool)record["Delete Access"];

            category = new FunctionRole.Category(record);
            subcategory = new FunctionRole.Subcategory(record);
            mask = new Mask(record);
        }

        /// <summary>
        /// A category conflict alone is enough. A subcategory conflict counts only when both
        /// category names match, and a mask conflict only when category and subcategory names both
        /// match. E.g. same category, different subcategory names and conflicting masks gives
        /// false.
        /// </summary>
        public bool RestricitonsConflict(FunctionRoleAttribute attribute)
        {
            if (this.Category.RestricitonsConflict(attribute.Category))
                return true;
            if (this.Category.Name == attribute.Category.Name &&
                this.Subcategory.RestricitonsConflict(attribute.Subcategory))
                return true;
            if(this.Category.Name == attribute.Category.Name &&
               this.Subcategory.Name == attribute.Subcategory.Name &&
               this.Mask.RestricitonsConflict(attribute.Mask))
                return true;
            return false;
        }

        /// <summary>
        /// Joins the three level names with single spaces; e.g. category A, subcategory B and mask
        /// C give "A B C".
        /// </summary>
        public override string ToString()
        {
            return this.Category.Name + " " + this.Subcategory.Name + " " + this.Mask.Name;
        }
    }
}
