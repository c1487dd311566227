using System;
using System.Windows.Forms;

namespace QuavoVex
{
    static class Program
    {
        /// <summary>
        /// Abre o envio de CT-e para a empresa, filial, usuário e sessão informados na linha de comando.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormEnvioNF(Convert.ToInt32(args[0]), Convert.ToInt32(args[1]), args[2], args[3]));
        }
    }
}
