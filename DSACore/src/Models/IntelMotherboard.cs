/*
 * Describes a motherboard; IsIntel is forced false in OEM mode, and DisplayName falls back to
 * Model.
 */
namespace DSACore.Models
{
    public class IntelMotherboard
    {
        private bool _isIntel;
        public int Id { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// SettingsController.OemMode is read on every get, so the stored flag counts only while
        /// OEM mode is off.
        /// </summary>
        public bool IsIntel
        {
            get { return !SettingsController.OemMode && _isIntel; }
            set { _isIntel = value; }
        }
        /// <summary>
        /// A Name that is null, empty or only spaces, such as "  ", yields Model instead.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Name))
                {
                    return Model;
                }

                return Name;
            }
        }
    }
}
