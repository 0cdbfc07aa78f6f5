/*
 * Holds the fixed set of caption strings a view binds to; all values come in through the
 * constructor and cannot be changed from outside the assembly.
 */
namespace Miberia.MigrationTool.Model
{
    public class DataItem
    {
        /// <summary>
        /// Parameter order differs from the assignment order: supportButtonText is last, while
        /// contactButtonText is seventh. In DataService, "Contact Us" (seventh) becomes
        /// ContactButtonText and "Get Support" (thirteenth) becomes SupportButtonText, so callers
        /// must keep to this exact order.
        /// </summary>
        public DataItem(string mainTitle, string title, string desc, string labelFile, string labelTarget, string buttonText, string contactButtonText, string subTitle, string logButton, string newSolutionButton, string openOutputDirectoryButton, string openConversionReport, string supportButtonText)
        {
            this.MainTitle = mainTitle;
            Title = title;
            Description = desc;
            LabelFile = labelFile;
            LabelTarget = labelTarget;
            ButtonText = buttonText;
            ContactButtonText = contactButtonText;
            SupportButtonText = supportButtonText;
            SubTitle = subTitle;
            LogButton = logButton;
            NewSolutionButton = newSolutionButton;
            OpenOutputDirectoryButton = openOutputDirectoryButton;
            OpenConversionReport = openConversionReport;
        }

        public string MainTitle { get; private set; }

        public string NewSolutionButton { get; private set; }

        public string Title { get; private set; }

        public string Description { get; private set; }

        public string LabelFile { get; private set; }

        public string LabelTarget { get; private set; }

        public string ButtonText { get; private set; }

        public string ContactButtonText { get;  private set; }

        public string SupportButtonText { get;  private set; }

        public string SubTitle { get; private set; }

        public string LogButton { get; private set; }

        public string OpenOutputDirectoryButton { get; private set; }

        /// <summary>
        /// Unlike the other properties, this setter is internal, so code in the same assembly can
        /// replace the report caption after construction.
        /// </summary>
        public string OpenConversionReport { get; internal set; }
    }
}
