namespace TopoSuite.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    
    
    /// <summary>
    /// CriarPontosParcelasWindow
    /// </summary>
    public partial class CriarPontosParcelasWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        
        #line default
        #line hidden
        
        
        #line 72 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
        internal System.Windows.Controls.ComboBox CmbQuadra;
        
        #line default
        #line hidden
        
        
        #line 98 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
        internal System.Windows.Controls.DataGrid GridParcelas;
        
        #line default
        #line hidden
        
        
        #line 132 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
        internal System.Windows.Controls.TextBox TxtPrefixo;
        
        #line default
        #line hidden
        
        
        #line 135 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
        internal System.Windows.Controls.TextBlock TxtPreview;
        
        #line default
        #line hidden
        
        
        #line 145 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
        internal System.Windows.Controls.RadioButton RbNorte;
        
        #line default
        #line hidden
        
        
        #line 147 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
        internal System.Windows.Controls.RadioButton RbSelecionar;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.5.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/TopoSuite;component/views/loteurbano/criarpontosparcelaswindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.5.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 206 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnCriarPontos_Click);
            
            #line default
            #line hidden
            return;
            case 2:
            
            #line 210 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnFechar_Click);
            
            #line default
            #line hidden
            return;
            case 3:
            
            #line 177 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnSelecionarNoDesenho_Click);
            
            #line default
            #line hidden
            return;
            case 4:
            
            #line 163 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnSelecionarTodas_Click);
            
            #line default
            #line hidden
            return;
            case 5:
            
            #line 166 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnLimparSelecao_Click);
            
            #line default
            #line hidden
            return;
            case 6:
            this.CmbQuadra = ((System.Windows.Controls.ComboBox)(target));
            
            #line 77 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
            this.CmbQuadra.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CmbQuadra_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 7:
            this.GridParcelas = ((System.Windows.Controls.DataGrid)(target));
            return;
            case 8:
            this.TxtPrefixo = ((System.Windows.Controls.TextBox)(target));
            
            #line 137 "..\..\..\..\Views\LoteUrbano\CriarPontosParcelasWindow.xaml"
            ((System.Windows.Controls.TextBox)(this.TxtPrefixo)).TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.TxtPrefixo_TextChanged);
            
            #line default
            #line hidden
            return;
            case 9:
            this.TxtPreview = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 10:
            this.RbNorte = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 11:
            this.RbSelecionar = ((System.Windows.Controls.RadioButton)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}
