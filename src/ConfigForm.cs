/*
 * Defines a Windows Forms dialog with address, user name and password fields for a source and a
 * destination CRM, a save-connection check box and a language button. InitializeComponent creates
 * the controls and applies their localizable properties from the form's resources by control name.
 */
using System.Windows.Forms;
using CrmToOnlineExecutable.Properties;
using Microsoft.Win32;

namespace CrmToOnlineExecutable
{
  public class ConfigForm : Form
  {
    private System.ComponentModel.IContainer components;
    private Label label_OldAddress;
    private TextBox OldAddress;
    private Label label_headline_source_crm;
    private Label label_OldCrmPassword;
    private Label label_OldCrmUsername;
    private TextBox OldCrmPassword;
    private TextBox OldCrmUsername;
    private Label label_NewAddress;
    private TextBox NewAddress;
    private Label label_headline_detination_crm;
    private Label label_NewCrmPassword;
    private Label label_NewCrmUsername;
    private TextBox NewCrmPassword;
    private TextBox NewCrmUsername;
    private CheckBox SaveConnection;
    private Button ChangeLanguageButton;
    private Label change_language_label;

    public ConfigForm()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Releases the component container only on explicit disposal, then lets the base form free its
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      var resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigForm));
      this.label_OldAddress = new System.Windows.Forms.Label();
      this.OldAddress = new System.Windows.Forms.TextBox();
      this.label_headline_source_crm = new System.Windows.Forms.Label();
      this.label_OldCrmPassword = new System.Windows.Forms.Label();
      this.label_OldCrmUsername = new System.Windows.Forms.Label();
      this.OldCrmPassword = new System.Windows.Forms.TextBox();
      this.OldCrmUsername = new System.Windows.Forms.TextBox();
      this.label_NewAddress = new System.Windows.Forms.Label();
      this.NewAddress = new System.Windows.Forms.TextBox();
      this.label_headline_detination_crm = new System.Windows.Forms.Label();
      this.label_NewCrmPassword = new System.Windows.Forms.Label();
      this.label_NewCrmUsername = new System.Windows.Forms.Label();
      this.NewCrmPassword = new System.Windows.Forms.TextBox();
      this.NewCrmUsername = new System.Windows.Forms.TextBox();
      this.SaveConnection = new System.Windows.Forms.CheckBox();
      this.ChangeLanguageButton = new System.Windows.Forms.Button();
      this.change_language_label = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // label_OldAddress
      // 
      resources.ApplyResources(this.label_OldAddress, "label_OldAddress");
      this.label_OldAddress.Name = "label_OldAddress";
      // 
      // OldAddress
      // 
      resources.ApplyResources(this.OldAddress, "OldAddress");
      this.OldAddress.Name = "OldAddress";
      // 
      // label_headline_source_crm
      // 
      resources.ApplyResources(this.label_headline_source_crm, "label_headline_source_crm");
      this.label_headline_source_crm.Name = "label_headline_source_crm";
      // 
      // label_OldCrmPassword
      // 
      resources.ApplyResources(this.label_OldCrmPassword, "label_OldCrmPassword");
      this.label_OldCrmPassword.Name = "label_OldCrmPassword";
      // 
      // label_OldCrmUsername
      // 
      resources.ApplyResources(this.label_OldCrmUsername, "label_OldCrmUsername");
      this.label_OldCrmUsername.Name = "label_OldCrmUsername";
      // 
      // OldCrmPassword
      // 
      resources.ApplyResources(this.OldCrmPassword, "OldCrmPassword");
      this.OldCrmPassword.Name = "OldCrmPassword";
      // 
      // OldCrmUsername
      // 
      resources.ApplyResources(this.OldCrmUsername, "OldCrmUsername");
      this.OldCrmUsername.Name = "OldCrmUsername";
      // 
      // label_NewAddress
      // 
      resources.ApplyResources(this.label_NewAddress, "label_NewAddress");
      this.label_NewAddress.Name = "label_NewAddress";
      // 
      // NewAddress
      // 
      resources.ApplyResources(this.NewAddress, "NewAddress");
      this.NewAddress.Name = "NewAddress";
      // 
      // label_headline_detination_crm
      // 
      resources.ApplyResources(this.label_headline_detination_crm, "label_headline_detination_crm");
      this.label_headline_detination_crm.Name = "label_headline_detination_crm";
      // 
      // label_NewCrmPassword
      // 
      resources.ApplyResources(this.label_NewCrmPassword, "label_NewCrmPassword");
      this.label_NewCrmPassword.Name = "label_NewCrmPassword";
      // 
      // label_NewCrmUsername
      // 
      resources.ApplyResources(this.label_NewCrmUsername, "label_NewCrmUsername");
      this.label_NewCrmUsername.Name = "label_NewCrmUsername";
      // 
      // NewCrmPassword
      // 
      resources.ApplyResources(this.NewCrmPassword, "NewCrmPassword");
      this.NewCrmPassword.Name = "NewCrmPassword";
      // 
      // NewCrmUsername
      // 
      resources.ApplyResources(this.NewCrmUsername, "NewCrmUsername");
      this.NewCrmUsername.Name = "NewCrmUsername";
      // 
      // SaveConnection
      // 
      resources.ApplyResources(this.SaveConnection, "SaveConnection");
      this.SaveConnection.Name = "SaveConnection";
      this.SaveConnection.UseVisualStyleBackColor = true;
      // 
      // ChangeLanguageButton
      // 
      this.ChangeLanguageButton.BackgroundImage = Resources.englisch;
      resources.ApplyResources(this.ChangeLanguageButton, "ChangeLanguageButton");
      this.ChangeLanguageButton.FlatAppearance.BorderSize = 0;
      this.ChangeLanguageButton.Name = "ChangeLanguageButton";
      this.ChangeLanguageButton.UseVisualStyleBackColor = true;
      // 
      // change_language_label
      // 
      resources.ApplyResources(this.change_language_label, "change_language_label");
      this.change_language_label.Name = "change_language_label";
      // 
      // ConfigForm
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.ChangeLanguageButton);
      this.Controls.Add(this.change_language_label);
      this.Controls.Add(this.label_NewAddress);
      this.Controls.Add(this.NewAddress);
      this.Controls.Add(this.label_headline_detination_crm);
      this.Controls.Add(this.label_NewCrmPassword);
      this.Controls.Add(this.label_NewCrmUsername);
      this.Controls.Add(this.NewCrmPassword);
      this.Controls.Add(this.NewCrmUsername);
      this.Controls.Add(this.SaveConnection);
      this.Controls.Add(this.label_OldAddress);
      this.Controls.Add(this.OldAddress);
      this.Controls.Add(this.label_headline_source_crm);
      this.Controls.Add(this.label_OldCrmPassword);
      this.Controls.Add(this.label_OldCrmUsername);
      this.Controls.Add(this.OldCrmPassword);
      this.Controls.Add(this.OldCrmUsername);
      this.Name = "ConfigForm";
      this.ResumeLayout(false);
      this.PerformLayout();

    }
  }
}
