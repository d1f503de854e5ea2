using System;
using System.Windows.Forms;

namespace DCL_VSI
{
	/// <summary>
	/// Shows the picture of a lab camera, loaded from the camera's URL.
	/// </summary>
	public class CameraView : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox picture;

		public CameraView(string url)
		{
			this.picture = new System.Windows.Forms.PictureBox();
			this.picture.Dock = System.Windows.Forms.DockStyle.Fill;
			this.picture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.ClientSize = new System.Drawing.Size(320, 240);
			this.Controls.Add(this.picture);
			this.picture.LoadAsync(url);
		}
	}
}
