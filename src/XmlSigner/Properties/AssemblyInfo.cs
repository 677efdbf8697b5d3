using System.Reflection;
using System.Runtime.InteropServices;

// Общая информация об этой сборке предоставляется следующим набором
// набора атрибутов. Измените значения этих атрибутов, чтобы изменить информацию,
// связанную со сборкой.
[assembly: AssemblyTitle("XmlSigner")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Example Systems")]
[assembly: AssemblyProduct("XmlSigner")]
[assembly: AssemblyCopyright("Copyright © Example Systems 2014-2020")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Установка значения False в параметре ComVisible делает типы в этой сборке невидимыми
// для COM-компонентов.  Если требуется обратиться к типу в этой сборке через
// COM, задайте атрибуту ComVisible значение true для этого типа.
[assembly: ComVisible(false)]

// Следующий GUID служит для идентификации библиотеки типов, если этот проект будет видимым для COM
[assembly: Guid("86da9860-ce36-40f4-86e9-0740171ba8e1")]

// Сведения о версии сборки состоят из указанных ниже четырех значений:
//
//      Основной номер версии
//      Дополнительный номер версии
//      Номер сборки
//      Редакция
//
// Можно задать все значения или принять номера сборки и редакции по умолчанию
// используя "*", как показано ниже:
[assembly: AssemblyVersion("1.9.0.0")]
[assembly: AssemblyFileVersion("1.9.0.0")]

// Настройка log4net из конфигурационного файла приложения
[assembly: log4net.Config.XmlConfigurator]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("XmlSigner.Tests")]
