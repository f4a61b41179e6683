namespace Com.PelreNia.ChangeDataCapture {
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Represents a picture that is visually used by a <see cref="ToolStripControlHost"/>
    /// </summary>
    /// <remarks>
    /// This class must be implemented due the limitation of using the <see cref="PictureBox"/> by
    /// by itself along with snow spinner images (see https://stackoverflow.com/questions/242777/how-to-show-an-image-under-a-control-with-controlcollection-add
    /// and http://stackoverflow.com/questions/1104080/how-to-add-a-winforms-picturebox-to-a-toolstrip).
    /// </remarks>
    internal class ToolStripPictureBox
        : ToolStripControlHost
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolStripPictureBox"/> class.
        /// </summary>
        public ToolStripPictureBox()
            : base(new PictureBox())
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the hosted control <see cref="PictureBox"/>.
        /// </summary>
        public PictureBox PictureBoxControl
        {
            get
            {
                // The constructor always hosts a PictureBox, so this cast does not yield null.
                return this.Control as PictureBox;
            }
        }

        /// <summary>
        /// Sets the image.
        /// </summary>
        public Image PictureBoxControlImage
        {
            // Write-only; the image is held by the hosted PictureBox, not by this item.
            set
            {
                this.PictureBoxControl.Image = value;
            }
        }

        /// <summary>
        /// Sets the <see cref="PictureBox"/> <see cref="System.Drawing.Size"/>.
        /// </summary>
        public Size PictureBoxControlSize
        {
            // Write-only; it sizes the hosted PictureBox rather than this host item.
            set
            {
                this.PictureBoxControl.Size = value;
            }
        }

        #endregion
    }
}
