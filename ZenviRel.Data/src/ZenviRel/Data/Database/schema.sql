-- Esquema base de ZenviRel. DbInitializer lo ejecuta en CADA inicio, dentro de la
-- transacción de actualización y antes de Migrar/AplicarMigraciones, así que todo es
-- idempotente: CREATE ... IF NOT EXISTS e INSERT OR IGNORE.
-- Convenciones: importes y cantidades TEXT (decimales en cultura invariante), fechas TEXT
-- ('yyyy-MM-dd HH:mm:ss'; caducidades 'yyyy-MM-dd'), banderas INTEGER 0/1.
-- Las columnas que Migrar o AgregarColumnaSiFalta añaden por ALTER ya vienen aquí con la
-- misma definición; en una base nueva esos ALTER fallan con "duplicate column name", que
-- DbInitializer ignora. Los índices de este archivo usan sólo columnas que existen desde la
-- primera versión de cada tabla, porque en una base anterior corren antes de los ALTER.

-- ── Usuarios, roles y permisos ─────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS roles (
    id          INTEGER PRIMARY KEY,
    nombre      TEXT NOT NULL,
    descripcion TEXT
);

CREATE TABLE IF NOT EXISTS permisos (
    id          INTEGER PRIMARY KEY,
    clave       TEXT NOT NULL UNIQUE,
    descripcion TEXT
);

CREATE TABLE IF NOT EXISTS rol_permisos (
    rol_id     INTEGER NOT NULL REFERENCES roles(id),
    permiso_id INTEGER NOT NULL REFERENCES permisos(id),
    PRIMARY KEY (rol_id, permiso_id)
);

CREATE TABLE IF NOT EXISTS usuarios (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre         TEXT NOT NULL,
    usuario        TEXT NOT NULL COLLATE NOCASE UNIQUE,
    password_hash  TEXT NOT NULL,
    salt           TEXT NOT NULL,
    pin_hash       TEXT,
    rol_id         INTEGER NOT NULL REFERENCES roles(id),
    activo         INTEGER NOT NULL DEFAULT 1,
    fecha_creacion TEXT
);

-- Ajuste individual: permitido=1 concede y permitido=0 niega aunque el rol lo otorgue.
CREATE TABLE IF NOT EXISTS usuario_permisos (
    usuario_id INTEGER NOT NULL REFERENCES usuarios(id),
    permiso_id INTEGER NOT NULL REFERENCES permisos(id),
    permitido  INTEGER NOT NULL,
    PRIMARY KEY (usuario_id, permiso_id)
);

CREATE TABLE IF NOT EXISTS configuracion (
    clave TEXT PRIMARY KEY,
    valor TEXT
);

CREATE TABLE IF NOT EXISTS auditoria (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    usuario_id INTEGER,
    accion     TEXT,
    entidad    TEXT,
    entidad_id TEXT,
    detalle    TEXT,
    fecha      TEXT,
    equipo     TEXT
);

CREATE TABLE IF NOT EXISTS terminales (
    equipo           TEXT PRIMARY KEY,
    ultima_actividad TEXT,
    version          TEXT,
    usuario          TEXT
);

-- ── Catálogos ───────────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS categorias (
    id     INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT NOT NULL,
    activo INTEGER NOT NULL DEFAULT 1
);

-- codigo_barras no es único: dos productos pueden compartirlo (ProductoRepository.ExisteCodigo
-- y los triggers de DbInitializer vigilan las claves). El índice único de codigo_interno lo
-- crea DbInitializer.AsegurarIndicesUnicos.
CREATE TABLE IF NOT EXISTS productos (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo_barras      TEXT,
    clave              TEXT,
    nombre             TEXT NOT NULL,
    categoria_id       INTEGER REFERENCES categorias(id),
    costo              TEXT NOT NULL DEFAULT '0',
    precio_venta       TEXT NOT NULL DEFAULT '0',
    precio_mayoreo     TEXT,
    existencia         TEXT NOT NULL DEFAULT '0',
    stock_minimo       TEXT NOT NULL DEFAULT '0',
    unidad             TEXT NOT NULL DEFAULT 'pieza',
    imagen_path        TEXT,
    activo             INTEGER NOT NULL DEFAULT 1,
    fecha_creacion     TEXT,
    fecha_modificacion TEXT,
    sustancia_activa   TEXT,
    laboratorio        TEXT,
    presentacion       TEXT,
    concentracion      TEXT,
    registro_sanitario TEXT,
    requiere_receta    INTEGER NOT NULL DEFAULT 0,
    grupo_control      TEXT NOT NULL DEFAULT 'libre',
    fraccionable       INTEGER NOT NULL DEFAULT 0,
    piezas_por_caja    TEXT NOT NULL DEFAULT '1',
    iva_tasa           TEXT NOT NULL DEFAULT '0',
    clave_prod_serv    TEXT,
    clave_unidad       TEXT NOT NULL DEFAULT 'H87',
    objeto_imp         TEXT NOT NULL DEFAULT '02',
    codigo_interno     TEXT
);
CREATE INDEX IF NOT EXISTS idx_productos_codigo_barras ON productos(codigo_barras);
CREATE INDEX IF NOT EXISTS idx_productos_nombre ON productos(nombre);

CREATE TABLE IF NOT EXISTS lotes (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    producto_id     INTEGER NOT NULL REFERENCES productos(id),
    codigo_lote     TEXT,
    fecha_caducidad TEXT,
    cantidad        TEXT NOT NULL DEFAULT '0',
    costo           TEXT NOT NULL DEFAULT '0',
    activo          INTEGER NOT NULL DEFAULT 1,
    fecha_registro  TEXT
);
CREATE INDEX IF NOT EXISTS idx_lotes_producto ON lotes(producto_id, fecha_caducidad);

CREATE TABLE IF NOT EXISTS inventario_movimientos (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    producto_id           INTEGER NOT NULL REFERENCES productos(id),
    tipo                  TEXT,
    cantidad              TEXT NOT NULL DEFAULT '0',
    existencia_resultante TEXT,
    motivo                TEXT,
    referencia            TEXT,
    usuario_id            INTEGER,
    fecha                 TEXT
);
CREATE INDEX IF NOT EXISTS idx_inventario_movimientos_producto ON inventario_movimientos(producto_id, fecha);

CREATE TABLE IF NOT EXISTS clientes (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre         TEXT NOT NULL,
    telefono       TEXT,
    correo         TEXT,
    notas          TEXT,
    rfc            TEXT,
    cp             TEXT,
    regimen_fiscal TEXT,
    uso_cfdi       TEXT,
    limite_credito TEXT NOT NULL DEFAULT '0',
    activo         INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS proveedores (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre    TEXT NOT NULL,
    contacto  TEXT,
    telefono  TEXT,
    direccion TEXT,
    notas     TEXT,
    activo    INTEGER NOT NULL DEFAULT 1
);

-- nombre_clave es el nombre normalizado; su UNIQUE produce el error 2067 que
-- ServicioCatalogoRepository traduce a "Ya existe un servicio con ese nombre".
CREATE TABLE IF NOT EXISTS servicios_catalogo (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre          TEXT NOT NULL,
    nombre_clave    TEXT NOT NULL UNIQUE,
    precio_centavos INTEGER NOT NULL DEFAULT 0,
    activo          INTEGER NOT NULL DEFAULT 1,
    revision        INTEGER NOT NULL DEFAULT 0
);

-- promociones.producto_id sí se liga al producto; detalle_ventas.promocion_id no se liga a
-- promociones porque una promoción puede borrarse después de vendida.
CREATE TABLE IF NOT EXISTS promociones (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre       TEXT NOT NULL,
    producto_id  INTEGER NOT NULL REFERENCES productos(id),
    precio_promo TEXT NOT NULL DEFAULT '0',
    tipo         TEXT NOT NULL DEFAULT 'precio_especial',
    activa       INTEGER NOT NULL DEFAULT 1,
    desde        TEXT,
    hasta        TEXT
);

-- ── Caja ────────────────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS caja_sesiones (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    usuario_id     INTEGER NOT NULL REFERENCES usuarios(id),
    fecha_apertura TEXT NOT NULL,
    monto_inicial  TEXT NOT NULL DEFAULT '0',
    fecha_cierre   TEXT,
    estado         TEXT NOT NULL DEFAULT 'abierta',
    equipo         TEXT
);
CREATE INDEX IF NOT EXISTS idx_caja_sesiones_usuario ON caja_sesiones(usuario_id, estado);

CREATE TABLE IF NOT EXISTS movimientos_caja (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    caja_sesion_id INTEGER NOT NULL REFERENCES caja_sesiones(id),
    tipo           TEXT NOT NULL,
    monto          TEXT NOT NULL DEFAULT '0',
    motivo         TEXT,
    usuario_id     INTEGER,
    fecha          TEXT
);
CREATE INDEX IF NOT EXISTS idx_movimientos_caja_sesion ON movimientos_caja(caja_sesion_id);

CREATE TABLE IF NOT EXISTS cortes_caja (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    caja_sesion_id      INTEGER NOT NULL REFERENCES caja_sesiones(id),
    fecha               TEXT,
    total_ventas        TEXT NOT NULL DEFAULT '0',
    total_efectivo      TEXT NOT NULL DEFAULT '0',
    total_tarjeta       TEXT NOT NULL DEFAULT '0',
    total_transferencia TEXT NOT NULL DEFAULT '0',
    efectivo_esperado   TEXT NOT NULL DEFAULT '0',
    efectivo_real       TEXT NOT NULL DEFAULT '0',
    diferencia          TEXT NOT NULL DEFAULT '0',
    usuario_id          INTEGER
);

-- ── Ventas ──────────────────────────────────────────────────────────────────
-- El folio sale de configuracion (folio.prefijo + folio.consecutivo) dentro de la transacción
-- de la venta, así que no se repite.
CREATE TABLE IF NOT EXISTS ventas (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    folio               TEXT NOT NULL UNIQUE,
    fecha               TEXT NOT NULL,
    usuario_id          INTEGER NOT NULL REFERENCES usuarios(id),
    caja_sesion_id      INTEGER REFERENCES caja_sesiones(id),
    subtotal            TEXT NOT NULL DEFAULT '0',
    descuento           TEXT NOT NULL DEFAULT '0',
    impuesto            TEXT NOT NULL DEFAULT '0',
    total               TEXT NOT NULL DEFAULT '0',
    estado              TEXT NOT NULL DEFAULT 'completada',
    motivo_cancelacion  TEXT,
    usuario_cancela_id  INTEGER,
    cliente_id          INTEGER,
    lotes_registrados   INTEGER NOT NULL DEFAULT 0,
    cliente_nombre_nota TEXT,
    cliente_rfc_nota    TEXT,
    puntos_canjeados    TEXT NOT NULL DEFAULT '0',
    descuento_puntos    TEXT NOT NULL DEFAULT '0',
    puntos_generados    TEXT NOT NULL DEFAULT '0',
    caja_devolucion_id  INTEGER REFERENCES caja_sesiones(id)
);
CREATE INDEX IF NOT EXISTS idx_ventas_fecha ON ventas(fecha);
CREATE INDEX IF NOT EXISTS idx_ventas_caja_sesion ON ventas(caja_sesion_id);

-- producto_id es NULL en conceptos sin inventario.
CREATE TABLE IF NOT EXISTS detalle_ventas (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    venta_id         INTEGER NOT NULL REFERENCES ventas(id),
    producto_id      INTEGER REFERENCES productos(id),
    descripcion      TEXT,
    cantidad         TEXT NOT NULL DEFAULT '0',
    precio_unitario  TEXT NOT NULL DEFAULT '0',
    descuento        TEXT NOT NULL DEFAULT '0',
    subtotal         TEXT NOT NULL DEFAULT '0',
    promocion_id     INTEGER,
    promocion_nombre TEXT,
    promocion_tipo   TEXT,
    pares_promocion  INTEGER NOT NULL DEFAULT 0,
    ahorro_promocion TEXT NOT NULL DEFAULT '0'
);
CREATE INDEX IF NOT EXISTS idx_detalle_ventas_venta ON detalle_ventas(venta_id);
CREATE INDEX IF NOT EXISTS idx_detalle_ventas_producto ON detalle_ventas(producto_id);

CREATE TABLE IF NOT EXISTS pagos_venta (
    id       INTEGER PRIMARY KEY AUTOINCREMENT,
    venta_id INTEGER NOT NULL REFERENCES ventas(id),
    metodo   TEXT NOT NULL,
    monto    TEXT NOT NULL DEFAULT '0'
);
CREATE INDEX IF NOT EXISTS idx_pagos_venta_venta ON pagos_venta(venta_id);

-- Trazabilidad de lotes vendidos. El código y la caducidad quedan copiados en la fila para
-- que lo vendido no cambie si el lote se edita después.
CREATE TABLE IF NOT EXISTS venta_lotes (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    venta_id          INTEGER NOT NULL REFERENCES ventas(id),
    producto_id       INTEGER NOT NULL,
    lote_id           INTEGER NOT NULL REFERENCES lotes(id),
    cantidad          TEXT NOT NULL DEFAULT '0',
    detalle_venta_id  INTEGER REFERENCES detalle_ventas(id),
    codigo_lote_venta TEXT,
    caducidad_venta   TEXT
);
CREATE INDEX IF NOT EXISTS idx_venta_lotes_venta ON venta_lotes(venta_id, producto_id);

CREATE TABLE IF NOT EXISTS recetas (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    venta_id    INTEGER REFERENCES ventas(id),
    medico      TEXT NOT NULL,
    cedula      TEXT,
    paciente    TEXT,
    diagnostico TEXT,
    imagen_path TEXT,
    fecha       TEXT
);
CREATE INDEX IF NOT EXISTS idx_recetas_venta ON recetas(venta_id);

-- venta_id es NULL en la factura global, que no pertenece a una sola venta.
CREATE TABLE IF NOT EXISTS cfdi_documentos (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    venta_id        INTEGER REFERENCES ventas(id),
    tipo            TEXT,
    serie           TEXT,
    folio           TEXT,
    uuid            TEXT,
    rfc_receptor    TEXT,
    nombre_receptor TEXT,
    total           TEXT NOT NULL DEFAULT '0',
    fecha           TEXT,
    estado          TEXT,
    xml             TEXT,
    mensaje         TEXT
);
CREATE INDEX IF NOT EXISTS idx_cfdi_documentos_venta ON cfdi_documentos(venta_id);

-- ── Clientes: crédito y puntos ──────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS cliente_creditos (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id     INTEGER NOT NULL REFERENCES clientes(id),
    venta_id       INTEGER,
    tipo           TEXT NOT NULL,
    monto          TEXT NOT NULL DEFAULT '0',
    fecha          TEXT,
    usuario_id     INTEGER,
    nota           TEXT,
    metodo_pago    TEXT,
    caja_sesion_id INTEGER REFERENCES caja_sesiones(id)
);
CREATE INDEX IF NOT EXISTS idx_cliente_creditos_cliente ON cliente_creditos(cliente_id);
CREATE INDEX IF NOT EXISTS idx_cliente_creditos_venta ON cliente_creditos(venta_id);

CREATE TABLE IF NOT EXISTS cliente_puntos (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    cliente_id  INTEGER NOT NULL REFERENCES clientes(id),
    venta_id    INTEGER,
    tipo        TEXT NOT NULL,
    puntos      TEXT NOT NULL DEFAULT '0',
    valor_pesos TEXT NOT NULL DEFAULT '0',
    usuario_id  INTEGER,
    fecha       TEXT
);
CREATE INDEX IF NOT EXISTS idx_cliente_puntos_cliente ON cliente_puntos(cliente_id);
CREATE INDEX IF NOT EXISTS idx_cliente_puntos_venta ON cliente_puntos(venta_id);

-- ── Compras, mermas y recepción compartida ──────────────────────────────────
CREATE TABLE IF NOT EXISTS compras (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    proveedor_id INTEGER REFERENCES proveedores(id),
    fecha        TEXT NOT NULL,
    total        TEXT NOT NULL DEFAULT '0',
    usuario_id   INTEGER,
    nota         TEXT
);

CREATE TABLE IF NOT EXISTS detalle_compras (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    compra_id      INTEGER NOT NULL REFERENCES compras(id),
    producto_id    INTEGER NOT NULL REFERENCES productos(id),
    cantidad       TEXT NOT NULL DEFAULT '0',
    costo_unitario TEXT NOT NULL DEFAULT '0',
    subtotal       TEXT NOT NULL DEFAULT '0'
);
CREATE INDEX IF NOT EXISTS idx_detalle_compras_compra ON detalle_compras(compra_id);

CREATE TABLE IF NOT EXISTS mermas (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    fecha        TEXT NOT NULL,
    producto_id  INTEGER NOT NULL REFERENCES productos(id),
    lote_id      INTEGER REFERENCES lotes(id),
    codigo_lote  TEXT,
    cantidad     TEXT NOT NULL DEFAULT '0',
    costo        TEXT NOT NULL DEFAULT '0',
    motivo       TEXT,
    tipo         TEXT,
    proveedor_id INTEGER,
    usuario_id   INTEGER
);

-- Una factura de proveedor por folio (sin distinguir mayúsculas), compartida entre cajas.
-- compra_id se llena al confirmarla y la cierra.
CREATE TABLE IF NOT EXISTS recepciones_compartidas (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    proveedor_id      INTEGER NOT NULL REFERENCES proveedores(id),
    folio             TEXT NOT NULL,
    folio_normalizado TEXT NOT NULL,
    revision          INTEGER NOT NULL DEFAULT 0,
    compra_id         INTEGER REFERENCES compras(id),
    UNIQUE (proveedor_id, folio_normalizado)
);

-- Sin caducidad se guarda '' (no NULL) para que la búsqueda por igualdad encuentre la partida.
CREATE TABLE IF NOT EXISTS recepciones_partidas (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    recepcion_id    INTEGER NOT NULL REFERENCES recepciones_compartidas(id),
    producto_id     INTEGER NOT NULL REFERENCES productos(id),
    codigo_lote     TEXT NOT NULL DEFAULT '',
    fecha_caducidad TEXT NOT NULL DEFAULT '',
    cantidad        TEXT NOT NULL DEFAULT '0',
    costo_unitario  TEXT NOT NULL DEFAULT '0',
    UNIQUE (recepcion_id, producto_id, codigo_lote, fecha_caducidad)
);

-- ── Ventas en espera ────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS pendientes (
    id                           INTEGER PRIMARY KEY AUTOINCREMENT,
    numero                       INTEGER,
    usuario_id                   INTEGER NOT NULL REFERENCES usuarios(id),
    fecha                        TEXT,
    etiqueta                     TEXT,
    descuento_general            TEXT NOT NULL DEFAULT '0',
    descuento_general_porcentaje TEXT,
    total_calculado              TEXT
);

CREATE TABLE IF NOT EXISTS pendientes_detalle (
    id                   INTEGER PRIMARY KEY AUTOINCREMENT,
    pendiente_id         INTEGER NOT NULL REFERENCES pendientes(id),
    producto_id          INTEGER,
    codigo_barras        TEXT,
    descripcion          TEXT,
    cantidad             TEXT NOT NULL DEFAULT '0',
    precio_unitario      TEXT NOT NULL DEFAULT '0',
    precio_normal        TEXT,
    precio_mayoreo       TEXT,
    mayoreo              INTEGER NOT NULL DEFAULT 0,
    descuento            TEXT NOT NULL DEFAULT '0',
    unidad               TEXT,
    imagen_path          TEXT,
    lotes_json           TEXT,
    descuento_porcentaje TEXT,
    iva_tasa             TEXT
);
CREATE INDEX IF NOT EXISTS idx_pendientes_detalle_pendiente ON pendientes_detalle(pendiente_id);

-- ── Red entre cajas de la sucursal ──────────────────────────────────────────
-- Recibo de operaciones ya aplicadas: un reintento con el mismo equipo y operación devuelve
-- el resultado guardado.
CREATE TABLE IF NOT EXISTS red_operaciones (
    equipo     TEXT NOT NULL,
    operacion  TEXT NOT NULL,
    accion     TEXT,
    contenido  TEXT,
    usuario_id INTEGER,
    resultado  TEXT,
    PRIMARY KEY (equipo, operacion)
);

-- Consultas de existencias de otras sucursales que una caja deja a la computadora principal.
-- vence está en segundos Unix.
CREATE TABLE IF NOT EXISTS red_consultas_stock (
    id         TEXT PRIMARY KEY,
    usuario_id INTEGER NOT NULL,
    termino    TEXT,
    exacto     INTEGER,
    vence      INTEGER NOT NULL,
    estado     TEXT NOT NULL DEFAULT 'nueva',
    respuesta  TEXT
);

-- ── Datos iniciales ─────────────────────────────────────────────────────────
INSERT OR IGNORE INTO roles (id, nombre, descripcion) VALUES
    (1, 'Administrador', 'Acceso completo: usuarios, configuración, respaldos y todas las operaciones.'),
    (2, 'Supervisor', 'Autoriza cancelaciones, descuentos y cortes con su PIN; maneja inventario, compras y traspasos.'),
    (3, 'Cajero', 'Vende y cobra; las acciones sensibles piden el PIN de un supervisor.');

-- Los permisos de traspasos se agregan con su migración (transfers-schema.sql y la versión 8).
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES
    ('venta.cancelar', 'Cancelar ventas y devolver tickets'),
    ('venta.descuento', 'Aplicar descuentos en la venta'),
    ('caja.salida', 'Registrar salidas de dinero de la caja'),
    ('caja.corte', 'Realizar el corte de caja'),
    ('producto.eliminar', 'Eliminar y reactivar productos'),
    ('inventario.ajustar', 'Ajustar existencias de inventario'),
    ('compras.administrar', 'Registrar compras y recibir mercancía'),
    ('compras.productos.capturar', 'Dar de alta productos desde la recepción de mercancía'),
    ('proveedores.administrar', 'Administrar proveedores'),
    ('reportes.ver', 'Ver reportes, bitácora, recetas y controlados'),
    ('sucursales.stock.ver', 'Consultar existencias de otras sucursales'),
    ('usuarios.administrar', 'Administrar usuarios y sus permisos'),
    ('configuracion.editar', 'Editar la configuración del sistema'),
    ('respaldo.administrar', 'Administrar respaldos');

-- El administrador tiene todos los permisos.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id) SELECT 1, id FROM permisos;

-- El supervisor opera la tienda pero no administra usuarios, configuración ni respaldos.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id) SELECT 2, id FROM permisos WHERE clave IN (
    'venta.cancelar', 'venta.descuento', 'caja.salida', 'caja.corte', 'producto.eliminar',
    'inventario.ajustar', 'compras.administrar', 'compras.productos.capturar',
    'proveedores.administrar', 'reportes.ver', 'sucursales.stock.ver');

-- El cajero sólo consulta existencias de otras sucursales; lo demás lo autoriza un PIN.
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id) SELECT 3, id FROM permisos WHERE clave IN (
    'sucursales.stock.ver');

-- VentaRepository sólo actualiza el consecutivo: la fila debe existir para que el primer
-- folio sea V000001 y el siguiente avance.
INSERT OR IGNORE INTO configuracion (clave, valor) VALUES ('folio.prefijo', 'V');
INSERT OR IGNORE INTO configuracion (clave, valor) VALUES ('folio.consecutivo', '1');
