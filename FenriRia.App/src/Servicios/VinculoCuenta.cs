using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenriRia.App.Servicios;

/// <summary>Estado de la cuenta FenriRia en este equipo (¿registrado? y qué).</summary>
public record CuentaDto(
    long Id,
    string Correo,
    string Nombre,
    string Rol,
    bool TotpActivo,
    DateTimeOffset CreadoEn,
    /// <summary>Hasta cuándo dura el modo viaje (perfil provisional) en este equipo; null = no activo.</summary>
    DateTimeOffset? ModoViajeHasta,
    /// <summary>Equipos que el dueño ya vio seguros en este PC: se pueden reabrir al instante sin re-aprobar.</summary>
    List<SesionGuardadaDto> SesionesGuardadas);

/// <summary>Última versión del agente disponible en el servidor (manifiesto firmado, ECDSA P-256).</summary>
public record VersionPublicadaDto(string Version, string Archivo, string Sha256, string Firma, string? Notas, DateTimeOffset? Fecha);

/// <summary>Los 3 secretos que el servidor devuelve cifrados: tan solo en modo
/// &quot;guardar&quot; (pre-provisioning); en &quot;vigilar&quot; vuelven siempre <c>null</c>. El servidor nunca ve
/// <c>Cifrado</c> ni <c>Sobre</c> en claro: son opacos.</summary>
public record SecretoDto(int Version, int Modo, byte[]? Cifrado, byte[]? Sobre, byte[]? Propia = null);

/// <summary>Snapshot del estado del equipo: versión de contraseña efectiva, si hay un secreto
/// pendiente de rotar, si esta sesión es del dueño, si el equipo tiene agente y si el motor está habilitado.</summary>
public record EstadoEquipoDto(int Version, int? Modo, bool RotacionPendiente, bool EsDueno, bool ConAgente = false, bool MotorHabilitado = false);

/// <summary>Auxiliar del motor: sesión para saltarse el cajetín (llamada-push). La broker SOLO
/// entrega esto tras validar el ticket firmado Y la BRAVATOR-KEY de quien pide: el aislamiento vive
/// allí, no aquí — el auxiliar es no confiable.</summary>
public record SesionMotorDto(Guid Sesion, string Ticket, System.Text.Json.JsonElement Ice, DateTimeOffset Expira);
