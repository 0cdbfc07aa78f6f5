using System;
using System.Collections.Frozen;

using Microsoft.Extensions.Configuration;

namespace Zenletia.Common;

/// <summary>
/// Clase para leer parámetros de configuración.
/// </summary>
public class Config
{
	/// <summary>
	/// Implementa un método para extraer un valor tipo string desde la configuración y convertirlo a tipo T.
	/// </summary>
	/// <param name="stringValue">Valor almacenado como string en la configuración.</param>
	public delegate bool TryParse<T>(string stringValue, out T value);


	/// <summary>
	/// Modelo de configuración utilizado.
	/// </summary>
	public static IConfiguration? Settings {
		// Settings can be assigned only once. Assigning null leaves it unset, so a later
		// assignment is still allowed.
		get => settings;
		set {
			if (settings != null)
				throw new InvalidOperationException("Settings already set.");

			settings = value;
		}
	}
	/// <summary>
	/// Volatile so that a value assigned on one thread is seen by readers on other threads.
	/// </summary>
	private static volatile IConfiguration? settings;


	/// <summary>
	/// Retorna el valor de un parámetro de configuración de tipo int.
	/// </summary>
	/// <param name="name">Nombre del parámetro.</param>
	/// <param name="defaultValue">Valor predeterminado a retornar en caso de no encontrarse el parámetro.</param>
	/// <returns>Retorna el valor del parámetro.</returns>
	public static int GetValue<T>(string name, int defaultValue)
	{
		// The key is "<full name of T>.<name>". T only chooses the key prefix; the result is
		// always int. A missing settings object, a missing key or unparsable text all return
		// defaultValue.
		var value = settings?[typeof(T).FullName + "." + name];
		return (value is not null && int.TryParse(value, out var result))? result : defaultValue;
	}

	/// <summary>
	/// Retorna el valor de un parámetro de configuración de tipo int.
	/// </summary>
	/// <param name="type">Clase que provee el parámetro.</param>
	/// <param name="name">Nombre del parámetro.</param>
	/// <param name="defaultValue">Valor predeterminado a retornar en caso de no encontrarse el parámetro.</param>
	/// <returns>Retorna el valor del parámetro.</returns>
	public static int GetValue(Type type, string name, int defaultValue)
	{
		// Same as the generic form, but the key prefix comes from type.FullName.
		var value = settings?[type.FullName + "." + name];
		return (value is not null && int.TryParse(value, out var result))? result : defaultValue;
	}

	/// <summary>
	/// Retorna el valor de un parámetro de configuración de tipo boolean.
	/// </summary>
	/// <param name="name">Nombre del parámetro.</param>
	/// <param name="defaultValue">Valor predeterminado a retornar en caso de no encontrarse el parámetro.</param>
	/// <returns>Retorna el valor del parámetro.</returns>
	public static bool GetValue<T>(string name, bool defaultValue)
	{
		var value = settings?[typeof(T).FullName + "." + name];
		// bool.TryParse accepts only "true" or "false", in any letter case and with surrounding
		// whitespace. Other text, such as "1", returns defaultValue.
		return (value is not null && bool.TryParse(value, out var result))? result : defaultValue;
	}

	/// <summary>
	/// Retorna el valor de un parámetro de configuración de tipo boolean.
	/// </summary>
	/// <param name="type">Clase que provee el parámetro.</param>
	/// <param name="name">Nombre del parámetro.</param>
	/// <param name="defaultValue">Valor predeterminado a retornar en caso de no encontrarse el parámetro.</param>
	/// <returns>Retorna el valor del parámetro.</returns>
	public static bool GetValue(Type type, string name, bool defaultValue)
	{
		var value = settings?[type.FullName + "." + name];
		return (value is not null && bool.TryParse(value, out var result))? result : defaultValue;
	}

	/// <summary>
	/// Retorna el valor de un parámetro de configuración.
	/// </summary>
	/// <param name="name">Nombre del parámetro.</param>
	/// <param name="defaultValue">Valor predeterminado a retornar en caso de no encontrarse el parámetro.</param>
	/// <returns>Retorna el valor del parámetro.</returns>
	public static string GetValue<T>(string name, string defaultValue)
	{
		var value = settings?[typeof(T).FullName + "." + name];
		// Only a missing value falls back to defaultValue; any text that is found is returned
		// unchanged.
		return value ?? defaultValue;
	}

	/// <summary>
	/// Retorna el valor de un parámetro de configuración.
	/// </summary>
	/// <param name="type">Clase que provee el parámetro.</param>
	/// <param name="name">Nombre del parámetro.</param>
	/// <param name="defaultValue">Valor predeterminado a retornar en caso de no encontrarse el parámetro.</param>
	/// <returns>Retorna el valor del parámetro.</returns>
	public static string GetValue(Type type, string name, string defaultValue)
	{
		var value = settings?[type.FullName + "." + name];
		return value ?? defaultValue;
	}

	/// <summary>
	/// Retorna un valor de tipo T leído desde la configuración.
	/// </summary>
	/// <typeparam name="T">Tipo de retorno.</typeparam>
	/// <param name="type">Clase a la que pertence el parámetro.</param>
	/// <param name="name">Nombre del parámetro.</param>
	/// <param name="defaultValue">Valor a retornar si no se encuentra el paámetro en la configuración.</param>
	/// <param name="parse">Método para convertir el valor string almacenado en la configuración a tipo T.</param>
	public static T GetValue<T>(Type type, string name, T defaultValue, TryParse<T> parse)
	{
		// parse runs only when the key exists. If it returns false, its output is discarded and
		// defaultValue is used.
		var value = settings?[type.FullName + "." + name];
		return value is not null && parse(value, out T result)? result : defaultValue;
	}
}
