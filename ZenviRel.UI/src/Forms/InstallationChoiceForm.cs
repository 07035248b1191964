/*
 * Welcome dialog that asks how this computer will be used. Each of the three cards sets its flag,
 * if it has one, and then calls Finish, which closes the dialog with OK. A caller can tell the
 * choice from DialogResult together with Recover and AddBranch. The new-business card sets no
 * flag. Salir and Esc close the dialog without setting OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.UI.Controls;

namespace ZenviRel.UI.Forms;

public sealed class InstallationChoiceForm : Form
{
    public bool Recover { get; private set; }
    public bool Connect { get; private set; }
    public bool AddBranch { get; private set; }

    public InstallationChoiceForm()
    {
        Name = "ElegirUsoEquipo";
        Text = "Bienvenido a ZenviRel";
        Icon = UiTheme.AppIcon;
        this.Font = AccessStyle.Font(10f, FontStyle.Regular);
        this.BackColor = Color.FromArgb(244, 247, 250);
        ClientSize = new Size(760, 560);
        MinimumSize = new Size(620, 460);
        StartPosition = FormStartPosition.CenterScreen;
        // Layout is scaled by DPI so the fixed sizes above keep their proportions on high-DPI
        // screens.
        AutoScaleMode = AutoScaleMode.Dpi;

        var top = new Panel
        {
            Dock = DockStyle.Top,
            Height = 112,
            Padding = new Padding(24, 16, 24, 10),
            BackColor = Color.White
        };
        // The logo docks right inside the header, and the title panel fills the rest of it.
        var logo = IntegratedLogo.Create(160, 60);
        logo.Dock = DockStyle.Right;
        top.Controls.Add(logo);
        var title = new Panel { Dock = DockStyle.Fill };
        title.Controls.Add(new Label
        {
            Text = "Configura este equipo",
            Dock = DockStyle.Top,
            Height = 36,
            Font = AccessStyle.Font(19f, FontStyle.Bold),
            ForeColor = AccessStyle.Ink
        });
        title.Controls.Add(new Label
        {
            Text = "Elige cómo vas a utilizarlo. Te guiaremos paso a paso.",
            Dock = DockStyle.Bottom,
            Height = 36,
            ForeColor = AccessStyle.Muted
        });
        top.Controls.Add(title);

        var bottom = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Padding = new Padding(22, 8, 22, 8),
            BackColor = Color.White
        };
        var exit = AccessStyle.Action("Salir");
        exit.Name = "SalirEleccionInicial";
        exit.Dock = DockStyle.Right;
        exit.Width = 100;
        exit.Click += (s, e) => Close();
        bottom.Controls.Add(exit);
        // Esc clicks Salir, which closes the form without the OK result that Finish sets.
        CancelButton = exit;
        bottom.Controls.Add(new Label
        {
            Text = "Tus negocios y sucursales conservan sus datos separados.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = AccessStyle.Muted
        });

        // Two-by-two grid with equal halves. Three cells hold cards, and the bottom-right cell
        // holds a note about updating an existing installation.
        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(16)
        };
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        cards.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        cards.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

        // Arguments are column then row, so this card sits top left and the next one top right.
        Card(cards, 0, 0,
            "Un negocio nuevo",
            "Empezar con una base nueva. Los servicios en línea son opcionales.",
            "Configurar negocio", "ConfigurarNegocioInicial", () => Finish());
        Card(cards, 1, 0,
            "Otra sucursal de mi negocio",
            "Iniciar con datos propios y elegir tu negocio con la misma cuenta.",
            "Agregar sucursal", "AgregarSucursalInicial", () => { AddBranch = true; Finish(); });
        Card(cards, 0, 1,
            "Cambiar de computadora",
            "Elegir y recuperar un respaldo de la sucursal que ya utilizabas.",
            "Recuperar información", "RecuperarSucursalInicial", () => { Recover = true; Finish(); });
        cards.Controls.Add(new Label
        {
            Text = "¿Ya tienes una instalación?\n" +
                   "Actualízala sobre su carpeta actual para conservar ventas, inventario, usuarios y licencia.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16),
            ForeColor = AccessStyle.Muted
        }, 1, 1);

        // The Fill grid is added before the docked panels, so the top and bottom panels take their
        // edges first.
        Controls.Add(cards);
        Controls.Add(bottom);
        Controls.Add(top);
        UiTheme.AjustarAlMonitor(this);
    }

    private void Finish()
    {
        // OK is set before Close so that a modal caller receives it as the dialog result.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Builds one card in the given cell, with the title on top, the description filling the middle
    /// and the action button at the bottom. The button runs handler on click.
    /// </summary>
    private void Card(TableLayoutPanel parent, int column, int row, string title, string description,
        string action, string name, Action handler)
    {
        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(14),
            Margin = new Padding(6),
            BorderStyle = BorderStyle.FixedSingle
        };
        // The button gets the caller's Name and uses the description as its accessible text, so
        // screen readers can announce what the action does.
        var accept = AccessStyle.Action(action);
        accept.Name = name;
        accept.AccessibleDescription = description;
        accept.Dock = DockStyle.Bottom;
        accept.Height = 40;
        accept.Click += (s, e) => handler();
        // The Fill label is added before the bottom button and the top title, so those two claim
        // their edges first and the description takes the middle.
        card.Controls.Add(new Label
        {
            Text = description,
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 6, 0, 6),
            ForeColor = AccessStyle.Muted
        });
        card.Controls.Add(accept);
        card.Controls.Add(new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = 32,
            Font = AccessStyle.Font(12f, FontStyle.Bold),
            ForeColor = AccessStyle.Ink
        });
        parent.Controls.Add(card, column, row);
    }
}
