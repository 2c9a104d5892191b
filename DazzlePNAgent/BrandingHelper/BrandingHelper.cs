namespace BrandingHelper
{
    public static class BrandingHelper
    {
        /// <summary>The product's brand name, as messages show it.</summary>
        public static string BrandName
        {
            get { return "Obrotro"; }
        }
    }
}
