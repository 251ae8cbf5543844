-- The Firebird PMS database the Firebird tests run on (FirebirdTests creates it in a temp file and runs this):
-- Lotus: the view VW_VEGA_HOSPEDES over the stays, with the columns LotusController reads;
-- Checkin: pr_integracao_extrato_contas, the guest account entries CheckinAccountStatementSource reads.
-- Dates of stays are relative to now, so the in-house rows stay in house.

create table hospedagens (
    reserva integer not null,
    id_hospede integer not null,
    apto varchar(10),
    nome_pax varchar(60),
    chegada timestamp,
    partida timestamp
);

create view vw_vega_hospedes as
    select reserva, id_hospede, apto, nome_pax, chegada, partida from hospedagens;

insert into hospedagens values (1001, 1, 'APTO 0102', 'Ana Maria Souza', dateadd(-1 day to current_timestamp), dateadd(2 day to current_timestamp));
insert into hospedagens values (1002, 2, '205', 'Bruno Lima', dateadd(-2 day to current_timestamp), dateadd(1 day to current_timestamp));
insert into hospedagens values (1003, 3, '301', 'Carla Dias', dateadd(-5 day to current_timestamp), dateadd(-1 hour to current_timestamp));

create table pr_integracao_extrato_contas (
    apto varchar(10),
    hospede_conta varchar(60),
    descricao_historico varchar(40),
    data date,
    hora time,
    obs varchar(60),
    valor numeric(15, 2),
    tipo char(1)
);

insert into pr_integracao_extrato_contas values ('0102', 'ANA MARIA SOUZA', 'RESTAURANTE', '2025-03-10', '20:15:00', 'JANTAR', 120.00, 'D');
insert into pr_integracao_extrato_contas values ('0102', 'ANA MARIA SOUZA', 'RESTAURANTE', '2025-03-10', '20:10:00', 'COUVERT', 35.50, 'D');
insert into pr_integracao_extrato_contas values ('0102', 'ANA MARIA SOUZA', 'FRIGOBAR', '2025-03-11', '08:00:00', '0-AGUA MINERAL', 6.00, 'D');
insert into pr_integracao_extrato_contas values ('205', 'BRUNO LIMA', 'DIARIAS', '2025-03-10', '12:00:00', 'DIARIA', 300.00, 'D');
insert into pr_integracao_extrato_contas values ('205', 'BRUNO LIMA', 'DIARIAS', '2025-03-11', '09:30:00', 'PAGAMENTO PIX', 300.00, 'C');
insert into pr_integracao_extrato_contas values ('205', 'CARLA LIMA', 'BAR', '2025-03-10', '22:00:00', 'CAIPIRINHA', 25.00, 'D');
insert into pr_integracao_extrato_contas values (null, 'PASSANTE', 'BAR', '2025-03-10', '23:00:00', 'REFRIGERANTE', 8.00, 'D');
